using System;
using System.Linq;
using System.Management.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GingerExAuditEngine
{
    /// <summary>
    /// Runs an auditor command in-process with PowerShell. The command reads its input from the
    /// variable $InputData; its last output comes back as the JSON of its properties (a JRaw, which
    /// serializes as that object and still compares with a string as a dynamic value), a string as
    /// it is, and no output as an empty string.
    /// </summary>
    public class PowerShellExecutor
    {
        private readonly string _command;
        private readonly string _input;
        private readonly string _workingDirectory;

        public PowerShellExecutor(string command, string input, string workingDirectory)
        {
            _command = command;
            _input = input;
            _workingDirectory = workingDirectory;
        }

        /// <summary>
        /// A command that writes an error throws InvalidOperationException with the error's text.
        /// </summary>
        public JToken DoExecute()
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace.SessionStateProxy.SetVariable("InputData", _input);
                if (!string.IsNullOrEmpty(_workingDirectory))
                    powerShell.Runspace.SessionStateProxy.Path.SetLocation(_workingDirectory);
                var output = powerShell.AddScript(_command).Invoke();
                if (powerShell.HadErrors)
                    throw new InvalidOperationException(powerShell.Streams.Error.First().ToString());

                PSObject last = output.LastOrDefault(item => item != null);
                if (last == null)
                    return string.Empty;
                if (last.BaseObject is string text)
                    return text;
                var result = new JObject();
                foreach (var property in last.Properties)
                    result[property.Name] = property.Value == null ? JValue.CreateNull() : JToken.FromObject(property.Value);
                return new JRaw(result.ToString(Formatting.None));
            }
        }
    }
}
