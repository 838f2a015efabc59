using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorveNix;

namespace KjMidSeq
{
	/// <summary>
	/// one MIDI event of a sequence: absolute time in ticks and its message
	/// </summary>
	public class MidiEvent
	{
		public long Tick;
		/// <summary>short message (status | data1 &lt;&lt; 8 | data2 &lt;&lt; 16), or -1 for a tempo change</summary>
		public int Message;
		/// <summary>microseconds per quarter note, when Message is -1</summary>
		public int Tempo;
	}

	/// <summary>
	/// the events of all tracks, merged and ordered by time
	/// </summary>
	public class Sequence
	{
		/// <summary>ticks per quarter note; a negative value is SMPTE (-frames*256 - ticksPerFrame)</summary>
		public int Division = 480;
		public List<MidiEvent> Events = new List<MidiEvent>();
	}

	/// <summary>
	/// reads a Standard MIDI File (format 0 or 1)
	/// </summary>
	public class MidiFileReader
	{
		private Sequence _seq;
		private DbgLog _log;
		public Sequence Sequence { get { return _seq; } }

		public MidiFileReader(string fname, DbgLog log)
		{
			_log = log;
			byte[] d = File.ReadAllBytes(fname);
			int p = 0;
			if(readTag(d, ref p) != "MThd") throw new InvalidDataException("not a MIDI file: " + fname);
			int hlen = (int)readBE(d, ref p, 4);
			int q = p;
			readBE(d, ref q, 2);					// format
			int ntrks = (int)readBE(d, ref q, 2);
			int div = (int)readBE(d, ref q, 2);
			p += hlen;
			_seq = new Sequence();
			_seq.Division = ((div & 0x8000) != 0) ? (div - 0x10000) : div;

			for(int t = 0; t < ntrks && p + 8 <= d.Length; t++)
			{
				string tag = readTag(d, ref p);
				int len = (int)readBE(d, ref p, 4);
				int end = Math.Min(d.Length, p + len);
				if(tag == "MTrk") readTrack(d, p, end);
				p = end;
			}
			// OrderBy is stable: simultaneous events keep their track order
			_seq.Events = _seq.Events.OrderBy(e => e.Tick).ToList();
			if(_log != null) _log.wLog("[MidiFileReader] " + fname + " tracks=" + ntrks + " events=" + _seq.Events.Count);
		}

		private void readTrack(byte[] d, int p, int end)
		{
			long tick = 0;
			int status = 0;
			while(p < end)
			{
				tick += readVar(d, ref p);
				if(p >= end) break;
				int b = d[p];
				if(b >= 0x80) { p++; }
				else if(status == 0) throw new InvalidDataException("running status without status");
				else { b = status; }		// running status

				if(b == 0xFF)
				{
					int type = d[p++];
					int len = (int)readVar(d, ref p);
					if(type == 0x51 && len == 3)
					{
						MidiEvent e = new MidiEvent();
						e.Tick = tick; e.Message = -1;
						e.Tempo = (d[p] << 16) | (d[p + 1] << 8) | d[p + 2];
						_seq.Events.Add(e);
					}
					p += len;
					if(type == 0x2F) break;			// end of track
				}
				else if(b == 0xF0 || b == 0xF7)
				{
					p += (int)readVar(d, ref p);		// sysex is skipped
				}
				else
				{
					status = b;
					int n = ((b & 0xF0) == 0xC0 || (b & 0xF0) == 0xD0) ? 1 : 2;
					int msg = b | (d[p] << 8);
					if(n == 2) msg |= d[p + 1] << 16;
					p += n;
					MidiEvent e = new MidiEvent();
					e.Tick = tick; e.Message = msg;
					_seq.Events.Add(e);
				}
			}
		}

		private static string readTag(byte[] d, ref int p)
		{
			if(p + 4 > d.Length) return null;
			string s = System.Text.Encoding.ASCII.GetString(d, p, 4);
			p += 4;
			return s;
		}
		private static long readBE(byte[] d, ref int p, int n)
		{
			long v = 0;
			for(int i = 0; i < n; i++) v = (v << 8) | d[p++];
			return v;
		}
		private static long readVar(byte[] d, ref int p)
		{
			long v = 0;
			for(int i = 0; i < 4 && p < d.Length; i++)
			{
				int b = d[p++];
				v = (v << 7) | (uint)(b & 0x7F);
				if((b & 0x80) == 0) break;
			}
			return v;
		}
	}

	/// <summary>
	/// plays a Sequence on the MIDI mapper (winmm midiOut*) in a background thread
	/// </summary>
	public class Sequencer : IDisposable
	{
		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		private static extern int midiOutOpen(out IntPtr hmo, int uDeviceID, IntPtr cb, IntPtr inst, int fdwOpen);
		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		private static extern int midiOutShortMsg(IntPtr hmo, int dwMsg);
		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		private static extern int midiOutReset(IntPtr hmo);
		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		private static extern int midiOutClose(IntPtr hmo);
		private const int MIDI_MAPPER = -1;

		private Sequence _seq;
		private System.Threading.Thread _thd;
		private volatile bool _stop;
		private IntPtr _hmo = IntPtr.Zero;

		public Sequence Sequence { get { return _seq; } set { _seq = value; } }

		public void Start()
		{
			Stop();
			if(_seq == null) throw new InvalidOperationException("no Sequence");
			int r = midiOutOpen(out _hmo, MIDI_MAPPER, IntPtr.Zero, IntPtr.Zero, 0);
			if(r != 0) throw new InvalidOperationException("midiOutOpen() returned " + r);
			_stop = false;
			_thd = new System.Threading.Thread(play);
			_thd.IsBackground = true;
			_thd.Start();
		}

		private void play()
		{
			int tempo = 500000;		// microseconds per quarter note
			long lastTick = 0;
			double usec = 0;
			System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
			foreach(MidiEvent e in _seq.Events)
			{
				if(_stop) break;
				long dt = e.Tick - lastTick;
				lastTick = e.Tick;
				if(_seq.Division > 0) usec += (double)dt * tempo / _seq.Division;
				else usec += (double)dt * 1000000.0 / ((-(_seq.Division >> 8)) * (_seq.Division & 0xFF));
				while(!_stop)
				{
					long wait = (long)(usec / 1000) - sw.ElapsedMilliseconds;
					if(wait <= 0) break;
					System.Threading.Thread.Sleep((int)Math.Min(wait, 50));
				}
				if(e.Message == -1) tempo = e.Tempo;
				else midiOutShortMsg(_hmo, e.Message);
			}
		}

		public void Stop()
		{
			_stop = true;
			if(_thd != null)
			{
				_thd.Join(1000);
				_thd = null;
			}
			if(_hmo != IntPtr.Zero)
			{
				midiOutReset(_hmo);
				midiOutClose(_hmo);
				_hmo = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
