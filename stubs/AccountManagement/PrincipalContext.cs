// Stand-in for the domain sign-in of System.DirectoryServices.AccountManagement, which Mono does not have.
// Only the members SSOAgentWindowsUI calls; it checks a user name and password against domain-users.txt
// (lines "user:password") beside the program, instead of asking a domain controller.
using System;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalContext
    {
        private readonly string usersFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "domain-users.txt");

        public PrincipalContext(ContextType contextType, string name)
        {
        }

        public bool ValidateCredentials(string userName, string password)
        {
            return File.ReadAllLines(usersFile)
                .Where(line => !line.StartsWith("#") && line.Contains(":"))
                .Any(line => string.Equals(line.Substring(0, line.IndexOf(':')), userName, StringComparison.OrdinalIgnoreCase)
                    && line.Substring(line.IndexOf(':') + 1) == password);
        }
    }
}
