/*
 * Repeatedly checks that a TCP endpoint can be reached and notifies the owning IpProtection after
 * repeated failures. A timer fires every 23 seconds and queues a probe on a dedicated work thread,
 * and ProbeNow queues one on demand. Each probe attempts a TCP connect and waits up to 3 seconds.
 * A success resets the failure count.
 */
using System;
using System.Net.Sockets;

namespace Core
{
	class TunnelProbe
	{
		const string ProbeIP = "203.0.113.53";
		const int ProbePort = 8077;
		const double ProbeIntervalMillis = 23000;
		const int ProbeTimeout = 3000;
		/// <summary>
		/// The count is not reset when it reaches this limit, so every later failure notifies the
		/// owner again until a probe succeeds or Stop runs.
		/// </summary>
		const int ProbeMaxErrors = 6;

		readonly ManagedTimer _timer;
		readonly ILogging _logger;
		readonly IpProtection _owner;
		readonly WorkThread _workThread;

		/// <summary>
		/// The built-in probe address as a single-host /32 entry.
		/// </summary>
		public const string ProbeListEntry = ProbeIP + "/32";

		int _probeErrorCount = 0;
		readonly object _lock = new object();

		public TunnelProbe(ILogging logger, IpProtection owner)
		{
			_owner = owner;
			_logger = logger;
			_workThread = new WorkThread(logger, "tunnel probe thread");
			_timer = new ManagedTimer(ProbeIntervalMillis) { AutoReset = true };
			_timer.Elapsed += (sender, arguments) => ProbeTunnelTimerElapsed(sender, arguments);
		}

		public void Start()
		{
			if (!_workThread.IsAlive)
			{
				_workThread.Start(() => ScheduledProbeTunnel());
			}

			if (!_timer.Enabled)
			{
				_timer.Start();
			}
		}

		public void Stop()
		{
			if (_timer.Enabled)
			{
				_timer.Stop();
			}

			if (_workThread.IsAlive)
			{
				_workThread.Stop();
			}

			// Stop clears the failure count, so failures do not carry over from one run to the
			// next.
			_probeErrorCount = 0;
		}

		public bool IsAlive
		{
			get { return _workThread.IsAlive; }
		}

		public void ProbeNow()
		{
			_workThread.ScheduleTask(() => ScheduledProbeTunnel(), "probe tunnel", false);
		}

		private void ProbeTunnelTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Ignores Elapsed events raised by any other timer.
			if (sender != _timer) return;

			_workThread.ScheduleTask(() => ScheduledProbeTunnel(), "probe tunnel", false);
		}

		private void ScheduledProbeTunnel()
		{
			// tunnel_probe_address.flag replaces the built-in address.
			if (TryProbe(Flags.GetFlags(_logger).TunnelProbeAddress ?? ProbeIP, ProbePort, ProbeTimeout))
			{
				_probeErrorCount = 0;
			}
			else
			{
				_probeErrorCount++;
				if (_probeErrorCount >= ProbeMaxErrors)
				{
					_logger.LogWarn("IP Protection tunnel probe max failure count reached");
					_owner.TunnelProbeFailed();
				}
			}
		}

		private bool TryProbe(string ip, int port, int timeout)
		{
			Socket socket = null;

			bool connected;
			try
			{
				_logger.LogTrace("probing IP Protection tunnel...");

				using (socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
				{
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, false);
					var result = socket.BeginConnect(ip, port, null, null);
					// Waits up to the timeout and then reads Connected, so a connect that is still
					// pending counts as a failure.
					result.AsyncWaitHandle.WaitOne(timeout, true);
					connected = socket.Connected;
				}
			}
			catch (Exception e)
			{
				_logger.LogError("exception while probing IP Protection tunnel: {0}", e);
				connected = false;
			}
			finally
			{
				if (socket != null)
				{
					socket.Close();
				}
			}

			_logger.LogTrace("tunnel probe {0}", connected ? "succeeded" : "failed");

			return connected;
		}
	}
}
