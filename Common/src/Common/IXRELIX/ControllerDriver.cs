/*
 * Drives an IController over the stdin/stdout channel. The constructor never returns: the main
 * loop always ends in Environment.Exit(0), and errors are only logged. The peer must send "<tag>
 * INITIALIZE" first, then any mix of GETNEXTWORKUNIT and PROCESSRESULT requests, then "<tag>
 * FINALIZE". Each request is answered with its own numeric tag and OK. The FINALIZE tag is kept so
 * that Shutdown can echo it after the controller shuts down.
 */
using System;
using Common.Utils;
using System.Text.RegularExpressions;


namespace Common.IXRELIX
{
	public class ControllerDriver
	{
		protected ConsoleCommHelper m_cch;
		/// <summary>
		/// The trailing \s* absorbs the newline that ReadLine leaves on each line.
		/// </summary>
		protected Regex m_regexInitialize = new Regex(@"^(\d+) INITIALIZE\s*$");
		protected Regex m_regexGetNextWorkUnit = new Regex(@"^(\d+) GETNEXTWORKUNIT (\d+)\s*$");
		protected Regex m_regexProcessResult = new Regex(@"^(\d+) PROCESSRESULT (\d+) (\d+)\s*$");
		protected Regex m_regexShutdown = new Regex(@"^(\d+) FINALIZE\s*$");
		protected string m_sFinalTag;
		[CLSCompliant(false)] protected IController m_ctl;

		public ControllerDriver(IController ctl) {
			m_ctl = ctl;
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
			string sLine = m_cch.ReadLine();
			string sInitTag;
			if(!MatchInitialize(sLine, out sInitTag))
				throw new Exception("Expected initalize; got " + sLine);

			m_ctl.Initialize();
			m_cch.WriteLine(sInitTag + " OK\n");
		}

		protected bool ProcessRequest() {
			string sLine = m_cch.ReadLine();
			string sTag;
			if(MatchShutdown(sLine, out sTag)) {
				m_sFinalTag = sTag;
				return false;
			}

			ulong ulID;
			if(MatchGetNextWorkUnit(sLine, out sTag, out ulID)) {
				bool fFinished;
				byte[] rgbWorkUnit;

				// If the controller supplies a unit, a header and the raw bytes go out before OK.
				// For example, tag 7 with an unfinished 12-byte unit sends "7 WORKUNIT 0 12", then
				// 12 bytes, then "7 OK". Otherwise only OK is sent.
				if(m_ctl.GetNextWorkUnit(ulID, out fFinished, out rgbWorkUnit)) {
					m_cch.WriteLine(sTag + " WORKUNIT " + (fFinished ? 1 : 0)
						+ " " + rgbWorkUnit.Length + "\n");
					m_cch.WriteData(rgbWorkUnit);
				}

				m_cch.WriteLine(sTag + " OK\n");
				return true;
			}

			int iResultLength;
			if(MatchProcessResult(sLine, out sTag, out ulID, out iResultLength)) {
				// The result bytes follow the PROCESSRESULT line directly, and the third number
				// gives their count. They must be read before the reply.
				byte[] rgbResult = m_cch.ReadData(iResultLength);
				m_ctl.ProcessResult(ulID, rgbResult);

				m_cch.WriteLine(sTag + " OK\n");
				return true;
			}

			throw new Exception("ERROR: don't know how to interpret line: " + sLine);
		}

		protected void Shutdown() {
			m_ctl.Shutdown();
			m_cch.WriteLine(m_sFinalTag + " OK\n");
		}

		protected bool MatchInitialize(string sLine, out string sTag) {
			sTag = "";
			Match m = m_regexInitialize.Match(sLine);
			if(!m.Success)
				return false;
			sTag = m.Groups[1].Value;
			return true;
		}

		protected bool MatchShutdown(string sLine, out string sTag) {
			sTag = "";
			Match m = m_regexShutdown.Match(sLine);
			if(!m.Success)
				return false;
			sTag = m.Groups[1].Value;
			return true;
		}

		[CLSCompliant(false)] protected bool MatchGetNextWorkUnit(string sLine, out string sTag, out ulong ulID) {
			sTag = "";
			ulID = 0;
			Match m = m_regexGetNextWorkUnit.Match(sLine);
			if(!m.Success)
				return false;

			sTag = m.Groups[1].Value;
			// A digit string too large for ulong, or for int at the length field, throws. MainLoop
			// then logs it and exits.
			ulID = ulong.Parse(m.Groups[2].Value);
			return true;
		}

		[CLSCompliant(false)] protected bool MatchProcessResult(string sLine, out string sTag, out ulong ulID, out int iLength) {
			sTag = "";
			ulID = 0;
			iLength = 0;
			Match m = m_regexProcessResult.Match(sLine);
			if(!m.Success)
				return false;
			sTag = m.Groups[1].Value;
			ulID = ulong.Parse(m.Groups[2].Value);
			iLength = int.Parse(m.Groups[3].Value);
			return true;
		}
	}
}
