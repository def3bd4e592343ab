/*
 * Drives an ILeaf over the stdin/stdout channel. It sends OK right after initializing the leaf,
 * without reading anything first. It then answers each "WORKUNIT <length>" line and its bytes with
 * "RESULT <length>" and the result bytes, until a SHUTDOWN line arrives. Any error is logged, and
 * the process always exits.
 */
using System;
using Common.Utils;
using System.Text.RegularExpressions;

namespace Common.IXRELIX
{
	public class LeafDriver
	{
		protected ConsoleCommHelper m_cch;
		protected Regex m_regexWorkUnit = new Regex(@"^WORKUNIT (\d+)\s*$");
		protected Regex m_regexShutdown = new Regex(@"^SHUTDOWN\s*$");
		[CLSCompliant(false)] protected ILeaf m_leaf;

		public LeafDriver(ILeaf leaf) {
			m_leaf = leaf;
			m_cch = new ConsoleCommHelper();
			MainLoop();
		}

		protected void MainLoop() {
			try {
				Initialize();
				while(ProcessRequest());
				Shutdown();
			} catch(Exception e) {
				Logger.WriteLine(e.ToString());
			} finally {
				Environment.Exit(0);
			}
		}

		protected void Initialize() {
			m_leaf.Initialize();
			m_cch.WriteLine("OK\n");
		}

		protected bool ProcessRequest() {
			Logger.WriteLine("Waiting for request...");
			string s = m_cch.ReadLine();
			// SHUTDOWN gets no reply. After it, only ILeaf.Shutdown runs before the exit.
			if(MatchShutdown(s)) {
				Logger.WriteLine("Got shutdown.");
				return false;
			}

			int iLength;
			if(MatchWorkUnit(s, out iLength))
			{
				Logger.WriteLine("Got request.");
				byte[] rgbWorkUnit = m_cch.ReadData(iLength);
				// Every work unit is passed to the leaf with ID 0.
				byte[] rgbResult = m_leaf.ProcessWorkUnit(0, rgbWorkUnit);
				Logger.WriteLine("Finished processing.");
				m_cch.WriteLine("RESULT " + rgbResult.Length + "\n");
				m_cch.WriteData(rgbResult);
				Logger.WriteLine("Finished writing.");
				return true;
			}

			throw new Exception("ERROR: don't know how to interpret line: " + s);
		}

		protected void Shutdown() {
			m_leaf.Shutdown();
		}

		protected bool MatchShutdown(string sLine) {
			return m_regexShutdown.IsMatch(sLine);
		}

		protected bool MatchWorkUnit(string sLine, out int iLength) {
			iLength = 0;
			Match m = m_regexWorkUnit.Match(sLine);
			if(!m.Success)
				return false;

			iLength = int.Parse(m.Groups[1].Value);
			return true;
		}
	}
}
