// Sends the service logon credential to AgentListener and shows the reply's Message.
function readMessage(text) {
  try {
    return JSON.parse(text).Message;
  } catch (e) {
    // AgentListener's own error reply is not strict JSON: {Result:false, Message:'...', ...}
    var match = /Message:\s*'([^']*)'/.exec(text);
    return match ? match[1] : text;
  }
}

document.getElementById('logonForm').addEventListener('submit', function (event) {
  event.preventDefault();
  var body = {
    MethodName: 'SetServiceLogonCredential',
    MethodInput: {
      ServiceLogonUserName: document.getElementById('userName').value,
      ServiceLogonPasswd: document.getElementById('password').value
    }
  };
  var message = document.getElementById('message');
  message.textContent = '...';
  fetch('/', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) })
    .then(function (response) { return response.text(); })
    .then(function (text) { message.textContent = readMessage(text); })
    .catch(function (error) { message.textContent = error.message; });
});
