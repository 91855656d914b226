/*
 * Restarts a Windows service by writing a two-line batch script that stops and then starts the
 * service through net.exe, and running that script in a separate cmd.exe process. Each restart
 * gets a new, uniquely named script in the working directory. The constructor deletes any scripts
 * left over from earlier restarts. DummyServiceRestarter implements the same interface but only
 * logs that it is ignoring the request.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Core
{
    public class DummyServiceRestarter: IServiceRestarter
    {
        private readonly ILogging _logger;

        public DummyServiceRestarter(ILogging logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The restart flag is ignored. The call only writes a log line.
        /// </summary>
        public void TriggerRestart(bool restart)
        {
            _logger.LogInfo("ignoring service restart instruction...");
        }
    }

    public class ServiceRestarter : IServiceRestarter
	{
		private readonly string _serviceName;
		private readonly string _workingDirectory;
		private readonly ILogging _logger;

		public ServiceRestarter(ILogging logger, string serviceName, string workingDirectory)
		{
			_serviceName = serviceName;
			_workingDirectory = workingDirectory;
			_logger = logger;

			// Clean up old scripts; this is not bullet-proof because sometimes the restarter executes after this service has restarted.
			String[] scriptFiles = Directory.GetFiles(workingDirectory, "restart-*.bat");
			// Deletes the leftover scripts one at a time and ignores every failure, so one file
			// that is locked or in use does not stop the constructor.
			foreach (String file in scriptFiles)
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception)
				{
				}
			}
		}

		public void TriggerRestart(bool restart)
		{
			String netExePath = Path.Combine(Environment.SystemDirectory, "net.exe");
			// For a service named "svc", the script reads "<system dir>\net.exe stop svc" on the
			// first line and "<system dir>\net.exe start svc" on the second.
			String restartBatch = String.Format("{0} stop {1}\n{0} start {1}", netExePath, _serviceName);

			// Note that we need to generate a new unique script file every time we restart since there may be
			// multiple restarts in close sequence due to dependency changes

			// Use a hex string instead of a GUID to create a compact filename
			// (helps with the max path issues, which are magnified due to running
			// under the service's account)
			String hexString = BitConverter.ToString(Guid.NewGuid().ToByteArray());
			// BitConverter renders the 16 GUID bytes as pairs such as "3F-0A-…". Removing the
			// dashes leaves 32 hex digits for the file name.
			hexString = hexString.Replace("-", "");

			String scriptFile = Path.Combine(_workingDirectory, "restart-" + hexString + ".bat");

			_logger.LogInfo("preparing retart script: " + scriptFile, System.Text.Encoding.UTF8);
			// The script is written with the system ANSI code page (Encoding.Default), and any
			// earlier file with the same name is overwritten.
			File.WriteAllText(scriptFile, restartBatch, System.Text.Encoding.Default);

			_logger.LogInfo("triggering restart...");

			// cmd.exe is launched from the system directory by full path, and the script path is
			// quoted so that a working directory containing spaces still works.
			Process.Start(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c \"" + scriptFile + "\"");

			// NOTE: _MUST_ use the above form of execution here, where the cmd will be started and then continue to exist outside the calling process' context.
			// Otherwise if the calling process kills itself (as happens when a service attempts to restart itself, as would be initiated by this method)
			// the calling cmd shell will go away and that's bad because of calling net.exe.
		}
	}
}
