/*
 * Data contracts for a JSON request that names a method and carries a service logon user name and
 * password as its method input.
 */
using System.Runtime.Serialization;

namespace SSOAgentWindowsUI.Contracts
{
    [DataContract]
    public class ServiceLogonUserInput
    {
        [DataMember]
        public string MethodName { get; set; }
        [DataMember]
        public ServiceLogonUser MethodInput { get; set; }
    }

    [DataContract]
    public class ServiceLogonUser
    {
        [DataMember]
        public string ServiceLogonUserName { get; set; }
        [DataMember]
        public string ServiceLogonPasswd { get; set; }
    }
}
