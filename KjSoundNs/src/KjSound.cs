using System;
using TorveNix;
using KjMidSeq;

namespace KjSoundNs
{
	/// <summary>
	/// playing .wav file or MIDI file using winmm.dll
	/// </summary>
	/// <remarks>
	/// DLL required                  : winmm.dll (OS standard equip)
	/// </remarks>
	public class KjSound
	{
		/////////////////////////////////////////
		public const int SYNC  = 0;
		/// <summary>
		/// These are bit flags meant to be OR-ed together, e.g. ASYNC|NODEFAULT = 3. SYNC is 0, so
		/// it adds no bit.
		/// </summary>
		public const int ASYNC = 1;
		public const int NODEFAULT = 2;
		public const int MEMORY    = 4;
		public const int LOOP      = 8;
		public const int NOSTOP    = 16;

		//////////////////////////////////////////////
		[System.Runtime.InteropServices.DllImport("Winmm.dll", 
			 CharSet=System.Runtime.InteropServices.CharSet.Unicode, 
			 ExactSpelling=true )]
		public  static extern int sndPlaySoundW(string fname, int flags);

		
		[System.Runtime.InteropServices.DllImport("winmm.dll")] 
		public  static extern int waveOutGetVolume(IntPtr hwo, out uint dwVolume);

		[System.Runtime.InteropServices.DllImport("winmm.dll")] 
		public  static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

		#region dllimports

		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		public  static extern uint mixerOpen(ref uint phmx, MixerObjFlags uMxId, 
			uint dwCallback, uint dwInstance, uint fdwOpen);
		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		public  static extern uint mixerClose(uint hmx);

		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		public  static extern uint mixerGetLineInfo(uint hmxobj, 
			ref MIXERLINE pmxl,
			MixerGetLineinfoFlags fdwInfo);
		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		public  static extern uint mixerGetLineControls(uint hmxobj, 
			ref MIXERLINECONTROLS pmxlc,
			MixerGetLineControlsFlags fdwControls);
		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		public  static extern uint mixerSetControlDetails(uint hmxobj, 
			ref MIXERCONTROLDETAILS pmxcd,
			MixerSetControlDetailsFlag fdwDetails);

		[System.Runtime.InteropServices.DllImport("winmm.dll")]
		public  static extern uint mixerGetControlDetails(uint hmxobj, 
			ref MIXERCONTROLDETAILS pmxcd,
			MixerGetControlDetailsFlag fdwDetails);
		#endregion

		#region enums

		/// <summary>
		/// the specification of dwControlType
		/// </summary>
		public enum MixerControl:uint
		{
			/// <summary>
			///  MIXERCONTROL_CT_UNITS_SIGNED
			/// </summary>
			ctUnits_signed = 131072,

			/// <summary>
			/// MIXERCONTROL_CT_UNITS_UNSIGNED
			/// </summary>
			ctUnits_unsigned = 196608,			

			/// <summary>
			/// MIXERCONTROL_CT_UNITS_BOOLEAN
			/// </summary>
			ctUnits_Boolean = 65536,

			
			/// <summary>
			/// MIXERCONTROL_CT_CLASS_FADER
			/// </summary>
			ctClass_Fader = 0x50000000,

			/// <summary>
			///  MIXERCONTROL_CT_CLASS_SWITCH
			/// </summary>
			ctClass_Switch = 0x20000000,

			
			/// <summary>
			/// MIXERCONTROL_CONTROLTYPE_FADER
			/// </summary>
			ctrlType_Fader  = 0x50030000, 

			/// <summary>
			///  MIXERCONTROL_CONTROLTYPE_VOLUME
			/// </summary>
			ctrlType_Volume = 0x50030001,

			/// <summary>
			///  MIXERCONTROL_CT_SC_SWITCH_BOOLEAN
			/// </summary>
			ctScSwitch_Boolean = 0,

			/// <summary>
			/// MIXERCONTROL_CONTROLTYPE_BOOLEAN
			/// </summary>
			ctrlType_Boolean = 0x20010000, 

			/// <summary>
			/// MIXERCONTROL_CONTROLTYPE_MUTE
			/// </summary>
			ctrlType_Mute = 0x20010002, 
		}


		/// <summary>
		/// flag bits for mixerGetControlDetails
		/// </summary>
		public enum MixerGetControlDetailsFlag:uint
		{
			Value = 0,
			ListText = 0x00000001,
			QueryMask = 0x0000000F,
		}

		/// <summary>
		/// flags for mixerGetLineControls 
		/// </summary>
		public enum MixerGetLineControlsFlags:uint
		{
			All         = 0x00000000,
			OneById     = 0x00000001,
			OneByType   = 0x00000002,
			QueryMask   = 0x0000000F,
		}

		/// <summary>
		/// flags for mixerGetLineInfo
		/// </summary>
		public enum MixerGetLineinfoFlags:uint
		{
			Destination = 0x00000000,
			Source      = 0x00000001,
			LineId      = 0x00000002,
			ComponentType = 0x00000003,
			TargetType  = 0x00000004,
		}

		/// <summary>
		/// the specification of dwComponentType
		/// </summary>
		public enum MixerLineCompoType:uint
		{
			/// <summary>
			/// Undefined, unknown component
			/// </summary>
			Dst_Undefined = 0, 
			/// <summary>
			/// Digital output
			/// </summary>
			Dst_Digital    = 1,
			/// <summary>
			/// Line level output
			/// </summary>
			Dst_Line       = 2, 
			/// <summary>
			/// Monitor output
			/// </summary>
			Dst_Monitor    = 3, 
			/// <summary>
			/// Speakers output
			/// </summary>
			Dst_Speakers   = 4, 
			/// <summary>
			/// Headphone output
			/// </summary>
			Dst_Headphones = 5, 
			/// <summary>
			/// Telephone line output
			/// </summary>
			Dst_Telephone  = 6, 
			/// <summary>
			/// Waveform-audio input
			/// </summary>
			Dst_WaveIn     = 7, 
			/// <summary>
			/// Voice recognition input.
			/// </summary>
			Dst_VoiceIn    = 8, 
			/// <summary>
			/// Marks the highest destination type and shares its value with Dst_VoiceIn.
			/// </summary>
			Dst_Last       = 8,
		}
		/// <summary>
		/// MIXEROBJ constants for the dwMxId member of the MIXEROPENDESC.
		/// </summary>
		public enum MixerObjFlags:uint
		{
			/// <summary>
			/// Same value as MixerHandle; both name the "handle" object flag.
			/// </summary>
			Handle				   = 0x80000000, // MIXER_OBJECTF_HANDLE
			CallbackWindow         = 0x00010000, // CALLBACK_WINDOW
			Aux                    = 0x50000000, // MIXER_OBJECTF_AUX
			MidiInId               = 0x40000000, // MIXER_OBJECTF_MIDIIN
			MidiInHandle           = 0xC0000000, // MIXER_OBJECTF_HMIDIIN
			MidiOutId              = 0x30000000, // MIXER_OBJECTF_MIDIOUT
			MidiOutHandle          = 0xB0000000, // MIXER_OBJECTF_HMIDIOUT
			MixerId                = 0x00000000, // MIXER_OBJECTF_MIXER
			MixerHandle            = 0x80000000, // MIXER_OBJECTF_HMIXER
			WaveInId               = 0x20000000, // MIXER_OBJECTF_WAVEIN
			WaveInHandle           = 0xA0000000, // MIXER_OBJECTF_HWAVEIN
			WaveOutId              = 0x10000000, // MIXER_OBJECTF_WAVEOUT
			WaveOutHandle          = 0x90000000, // MIXER_OBJECTF_HWAVEOUT
		}
        /// <summary>
        /// flags for mixerSetControlDetails
        /// </summary>
		public enum MixerSetControlDetailsFlag:uint
		{
			Value    = 0x00000000,
			// MIXER_SETCONTROLDETAILSF_VALUE
			Custom   = 0x00000001,
			// MIXER_SETCONTROLDETAILSF_CUSTOM
			QueryMask = 0x0000000F,
			// MIXER_SETCONTROLDETAILSF_QUERYMASK
		}
		#endregion

		#region structs
       
		/// <summary>
        /// MIXERCAPS_TARGET
		/// </summary>
		public struct MIXERCAPS_TARGET
		{
			public uint dwType;
			public uint dwDeviceID;
			public ushort wMid;
			public ushort wPid;
			public uint vDriverVersion;
			/// <summary>
			/// ByValTStr with a fixed SizeConst keeps the string inline, so the struct size matches
			/// the native layout.
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.ByValTStr, 
			 SizeConst = (int)MAXPNAMELEN)]
			public string szPname;
		};

		public const uint MAXPNAMELEN = 32;
		/// <summary>
		/// MIXERCONTROL
		/// </summary>
		public struct MIXERCONTROL
		{
			/// <summary>
			/// MIXERCONTROL	size, in bytes, of the MIXERCONTROL structure; fill byte with this value
			/// </summary>
			public uint cbStruct;

			/// <summary>
			/// MIXERCONTROL	unique value identifying the control for an audio line in an audio mixer device
			/// </summary>
			public uint dwControlID;

			/// <summary>
			/// MIXERCONTROL	See MixerControl
			/// </summary>
			public uint dwControlType;

			/// <summary>
			/// MIXERCONTROL	specific control characteristics
			/// </summary>
			public uint fdwControl;

			/// <summary>
			/// MIXERCONTROL	If this member is greater than 1, the control is a multiple-item control.
			/// The szShortName and szName members are not significant when passed back from the mixerGetLineControls function.
			/// If the dwControlType member is MIXERCONTROL_CONTROLTYPE_CUSTOM, this member is undefined.
			/// </summary>
			public uint cMultipleItems;

			/// <summary>
			/// MIXERCONTROL	short name for control
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.ByValTStr, 
			 SizeConst = (int)MIXER_SHORT_NAME_CHARS)]
			 public string szShortName;

			/// <summary>
			/// MIXERCONTROL	full name for control
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.ByValTStr, 
			 SizeConst = (int)MIXER_LONG_NAME_CHARS)]
			public string szName;

			/// <summary>
			/// MINAMAX		minimum value
			/// </summary>
			public uint BoundsMin;

			/// <summary>
			/// MINAMAX		maximum value
			/// </summary>
			public uint BoundsMax;

			/// <summary>
			/// MINAMAX		reserved
			/// </summary>
			public uint BoundsRsv2;

			/// <summary>
			/// MINAMAX		reserved
			/// </summary>
			public uint BoundsRsv3;

			/// <summary>
			/// MINAMAX		reserved
			/// </summary>
			public uint BoundsRsv4;

			/// <summary>
			/// MINAMAX		reserved
			/// </summary>
			public uint BoundsRsv5;

			/// <summary>
			/// LISTTEXT		number oteps between min and max
			/// </summary>
			public uint MetricsSteps;

			/// <summary>
			/// LISTTEXT		reserved
			/// </summary>
			public uint MetricsRsv1;

			/// <summary>
			/// LISTTEXT		reserved
			/// </summary>
			public uint MetricsRsv2;

			/// <summary>
			/// LISTTEXT		reserved
			/// </summary>
			public uint MetricsRsv3;

			/// <summary>
			/// LISTTEXT		reserved
			/// </summary>
			public uint MetricsRsv4;

			/// <summary>
			/// LISTTEXT		reserved
			/// </summary>
			public uint MetricsRsv5;
		}


		/// <summary>
		/// MIXERCONTROLDETAILS
		/// </summary>
		public struct MIXERCONTROLDETAILS
		{
			/// <summary>
			/// size, in bytes, of the MIXERCONTROLDETAILS structure; fill byte with this value
			/// </summary>
			public uint cbStruct;
			/// <summary>
			/// control identifier of the control to get details on
			/// </summary>
			public uint dwControlID;
			/// <summary>
			/// set to zero if the control does not have the MIXERCONTROL_CONTROLF_MULTIPLE
			/// </summary>
			public uint cChannels;
			/// <summary>
			/// Shares storage with cMultipleItems in the native struct; callers here always set it
			/// to 0.
			/// </summary>
			public uint hwndOwner;
			/// <summary>
			/// size, in bytes, of a single structure in the array pointed to by paDetails.
			/// </summary>
			public uint cbDetails;
			/// <summary>
			/// MIXERCONTROLDETAILS_xxx structure
			/// </summary>
			public IntPtr paDetails;
		}

		/// <summary>
		/// MIXERCONTROLDETAILS_BOOLEAN
		/// </summary>
		public struct MIXERCONTROLDETAILS_BOOLEAN
		{
			public Int32 fValue;
		}

		/// <summary>
		/// MIXERCONTROLDETAILS_UNSIGNED
		/// </summary>
		public struct MIXERCONTROLDETAILS_UNSIGNED
		{
			public uint dwValue;
		}

		/// <summary>
		/// MIXERLINE
		/// </summary>
		public struct MIXERLINE
		{
			public uint cbStruct;
			public uint dwDestination;
			public uint dwSource;
			public uint dwLineID;
			public uint fdwLine;
			public uint dwUser;
			// I'm using our enumeration here to let us easily use this struct
			// in the mixerGetLineInfo method 
			public MixerLineCompoType dwComponentType;
			public uint cChannels;
			public uint cConnections;
			public uint cControls;
			[System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.ByValTStr,
			 SizeConst = (int)MIXER_SHORT_NAME_CHARS)]
			public string szShortName;
			[System.Runtime.InteropServices.MarshalAs(
			 System.Runtime.InteropServices.UnmanagedType.ByValTStr, 
			 SizeConst = (int)MIXER_LONG_NAME_CHARS)]
			public string szName;
			/// <summary>
			/// Not read by this code, but it is part of the native MIXERLINE layout. Removing it
			/// would shrink cbStruct and break mixerGetLineInfo.
			/// </summary>
			MIXERCAPS_TARGET Target;
		}

		/// <summary>
		/// MIXERLINECONTROLS
		/// </summary>
		public struct MIXERLINECONTROLS
		{
			/// <summary>
			/// size, in bytes, of the MIXERLINECONTROLS structure
			/// </summary>
			public uint cbStruct;
			/// <summary>
			/// line identifier for which to get control information
			/// </summary>
			public uint dwLineID;
			/// <summary>
			/// depends on value of fdwControls 
			/// </summary>
			public uint dwControlID; 
			/// <summary>
			/// number of controls to get information on (used only if MIXER_GETLINECONTROLSF_ALL is specified)
			/// </summary>
			public uint cControls;
			/// <summary>
			/// size, in bytes, of a single MIXERCONTROL structure
			/// </summary>
			public uint cbmxctrl;
			/// <summary>
			///  array of MIXERCONTROL structures to be filled by the mixer device driver
			/// </summary>
			public IntPtr pamxctrl; /* pointer to first MIXERCONTROL array */
		}
		#endregion

		/// <summary>
        /// constant value of winmm.dll
		/// </summary>
		private const uint MIXER_SHORT_NAME_CHARS = 16;
		/// <summary>
        /// constant value of winmm.dll
		/// </summary>
		private const uint MIXER_LONG_NAME_CHARS = 64;
		private const uint MIXERLINE_LINEF_ACTIVE       = 0x00000001;
		private const uint MIXERLINE_LINEF_DISCONNECTED = 0x00008000;
		private const uint MIXERLINE_LINEF_SOURCE       = 0x80000000;
		private const uint MIXERLINE_TARGETTYPE_UNDEFINED = 0;
		private const uint MIXERLINE_TARGETTYPE_WAVEOUT   = 1;
		private const uint MIXERLINE_TARGETTYPE_WAVEIN    = 2;
		private const uint MIXERLINE_TARGETTYPE_MIDIOUT   = 3;
		private const uint MIXERLINE_TARGETTYPE_MIDIIN    = 4;
		private const uint MIXERLINE_TARGETTYPE_AUX       = 5;

		/// <summary>
		/// play one wav-file asynchroniously by several threads
		/// </summary>
		public bool playWav_byThread(string fname)
		{
			// Returns false if the file is missing or, below, if all 64 slots are taken.
			if(! KjFile.Exists(fname, true)) return false;

			int thi = -1;
			for(int i=0; i<_playWav_thd.Length; i++)
			{
				if(_playWav_thd[i] == null)
				{
					thi = i; break;
				}
			}
			// No free slot: every one of the 64 entries is in use.
			if(thi < 0) return false;

			object[] prms = new object[2];
			prms[0]       = fname;
			prms[1]       = thi;
			System.Threading.Thread thd = new System.Threading.Thread(
				delegate() { playWav_th(prms); });
			thd.IsBackground = true;
			_playWav_thd[thi] = thd;
			thd.Start();
			return true;
		}
		private void playWav_th(object[] prm)
		{
			try
			{
				string fname = prm[0] as string;
				int thi      = (int) prm[1];

				if(! KjFile.Exists(ref fname, true))
				{
					// The slot is freed on every exit path so it can be reused by
					// playWav_byThread.
					_playWav_thd[thi] = null;
					return;
				}
		
				// _playWav_goSign is static, so this gate is shared by every KjSound instance and
				// playback through it is serialized. It is reset to 0 once playing ends.
				if(_playWav_goSign.setAifB_waiting(1, 0, 120000, 5, false))
				{
					try
					{
						// SYNC blocks this worker until the sound has finished, so the go flag
						// below stays held for the whole playback. NODEFAULT stops the system
						// default sound from playing in place of a file that cannot be played.
						sndPlaySoundW(fname, KjSoundNs.KjSound.SYNC 
							                 | KjSoundNs.KjSound.NODEFAULT);
					}catch{}
					// Reset even when sndPlaySoundW threw, so later threads are not blocked.
					_playWav_goSign.Value = 0;
				}

				_playWav_thd[thi] = null;
			}catch
			{
				// Any unexpected error ends this worker thread outright.
				System.Threading.Thread.CurrentThread.Abort();
			}
		}
		/// <summary>
		/// the most easy way of playing .wav
		/// fname : the path of the target file. Keywords(%Hello%...) available.
		/// </summary>
		public static bool playWav(string fname)
		{
			int r=0;

			// Keywords are expanded before the existence check, so the check sees the real path.
			fname = TorveNix.KjLog.convert_Keywords(fname);
			if(! TorveNix.KjFile.Exists(fname, false)) return false;
			try
			{
				// ASYNC returns at once while the sound plays on. A result of 0 means the sound
				// could not be started.
				r = sndPlaySoundW(fname, 
					KjSoundNs.KjSound.ASYNC 
					  | KjSoundNs.KjSound.NODEFAULT);
			}catch{}
			if(r < 1) return false;
			return true;
		}
		

		/// <summary>
		/// set 'masterVolume', after mixerOpen()
		/// </summary>
		/// <remarks>*** Difinitive Code for calling winmm func ***</remarks>
		private static uint _setMasterVolume(uint hMixer, uint vol)
		{
			/* get the speakers line */
			MIXERLINE mxl = new MIXERLINE();
			// winmm checks cbStruct against the layout it expects, so it must be the marshalled
			// size of this struct, including the trailing Target block.
			mxl.cbStruct = (uint)
				System.Runtime.InteropServices.Marshal.SizeOf(
				 typeof(KjSoundNs.KjSound.MIXERLINE));
			// With the ComponentType flag, mixerGetLineInfo looks up the destination line by this
			// field. The speakers output is the one whose volume acts as the master volume.
			mxl.dwComponentType = MixerLineCompoType.Dst_Speakers;
			uint ret = mixerGetLineInfo(hMixer, ref mxl,
				MixerGetLineinfoFlags.ComponentType);
			// Nonzero is a winmm error code; it is passed back unchanged so the caller can show
			// it.
			if(ret != 0) return ret;
			KjIopAlloc alloc = new KjIopAlloc();
			int cbMxc;
			System.IntPtr mxcBuf = alloc.StructureBuffer(
				 typeof(KjSoundNs.KjSound.MIXERCONTROL), out cbMxc);
		
			/// get volume information
			MIXERLINECONTROLS mlc = new MIXERLINECONTROLS();
			mlc.cbStruct = (uint)
				System.Runtime.InteropServices.Marshal.SizeOf(typeof(
				 KjSoundNs.KjSound.MIXERLINECONTROLS));
			mlc.dwLineID = mxl.dwLineID;
			mlc.dwControlID = (uint)MixerControl.ctrlType_Volume;
			// With OneByType, winmm reads this field as the control type to search for, not as a
			// control ID. The real ID is read back from the returned MIXERCONTROL.
			mlc.cControls = 1;
			mlc.pamxctrl = mxcBuf;
			mlc.cbmxctrl = (uint)cbMxc;
			ret = mixerGetLineControls(hMixer, ref mlc, 
				MixerGetLineControlsFlags.OneByType);
			if(ret != 0) return ret; // fail

			MIXERCONTROL mxc = 
				(MIXERCONTROL)System.Runtime.InteropServices.Marshal.PtrToStructure(
				mxcBuf, typeof(KjSoundNs.KjSound.MIXERCONTROL));
		
			/// Set Master Volume
			MIXERCONTROLDETAILS mcd = new MIXERCONTROLDETAILS();
			MIXERCONTROLDETAILS_UNSIGNED vl = new MIXERCONTROLDETAILS_UNSIGNED();
			vl.dwValue = vol;
			mcd.cbStruct = (uint)
				System.Runtime.InteropServices.Marshal.SizeOf(typeof(
				 MIXERCONTROLDETAILS));
			// This member shares storage with cMultipleItems; 0 tells winmm the control is not a
			// multiple-item control.
			mcd.hwndOwner = 0;
			mcd.dwControlID = mxc.dwControlID;
			int cb;
			mcd.paDetails = alloc.StructureToPtr(vl, out cb);
			mcd.cbDetails = (uint)cb;
			// One channel makes the single value apply uniformly to all channels of the line.
			mcd.cChannels = 1;
			ret = mixerSetControlDetails(hMixer,ref mcd,
				MixerSetControlDetailsFlag.Value);
			if(ret != 0) return ret; // fail
			return 0; // OK
		}
		public static string setMasterVolume(int volume, int set_muste)
		{
			uint hmix = 0;
			uint ret = 0;
			uint vol = 32767;
			bool no_change = false;

			try
			{
				// A negative volume means leave the volume as it is and only apply the mute
				// request. In that case the default 32767 is never sent.
				if(volume >= 0)
				{
					if(volume > 1000) volume = 1000;
					// Scales 0..1000 onto the mixer's 0..65535 range with integer division, e.g.
					// 500 gives 65535*500/1000 = 32767. The product is at most 65,535,000, which
					// fits in an int because volume is clamped to 1000 first.
					vol = (uint)((65535 * volume) / 1000);
				}else no_change = true;
				ret = mixerOpen(ref hmix, MixerObjFlags.MixerId, 
					0, 0, 0);
				// Nothing has been opened yet at this point, so no mixerClose is needed on this
				// path.
				if(ret != 0) 
					return "NG: mixerOpen() returned " + ret;
			}catch(System.Exception ex){ 
				return "NG:" + ex.ToString(); }
			try
			{
				if(!no_change)
				{
					ret = _setMasterVolume(hmix, (uint)vol);
					if(ret != 0) {
						// The mixer handle is closed on every exit path after a successful
						// mixerOpen.
						try{ mixerClose(hmix); }catch{}
						return "NG: _setMasterVolume() returned " + ret;
						// fail
					}
				}
				// Only 1 (mute) and 0 (unmute) act on the mute control; any other value leaves it
				// unchanged.
				int mret = 0;
				if(set_muste == 1) mret = _setMuteState(hmix,true);
				else if(set_muste == 0) mret = _setMuteState(hmix,false);
				if(mret != 0) {
					try{ mixerClose(hmix); }catch{}
					return "NG: _setMuteState() returned " + mret;
				}
			}catch(System.Exception ex){ 
				try{ mixerClose(hmix); }catch{}
				return "NG:" + ex.ToString();
			}
			try{ mixerClose(hmix); }catch{}
			return "OK:"; // OK
		}
		
		public static string getMasterVolume(out int volume, out int mute)
		{
			uint hmix = 0;
			uint ret = 0;
			uint vol = 0;


			volume = 0;
			// -99 is reported when the mixer could not be opened or the volume read failed. -1 to
			// -4 come from _getMuteState, each naming the step that failed.
			mute = -99;
			// open the mixer 
			try
			{
				ret = mixerOpen(ref hmix, MixerObjFlags.MixerId, 
					0, 0, 0);
				if(ret != 0) 
					return "NG: mixerOpen() returned " + ret;
			}catch(System.Exception ex){ 
				return "NG:" + ex.ToString(); }
			try
			{
				ret = _getMasterVolume(hmix, out vol);
				if(ret != 0) {
					try{ mixerClose(hmix); }catch{}
					return "NG: _setMasterVolume() returned " + ret;
					// fail
				}
				mute = _getMuteState(hmix);
			}catch(System.Exception ex){ 
				try{ mixerClose(hmix); }catch{}
				return "NG:" + ex.ToString();
			}
			try{ mixerClose(hmix); }catch{}
			// Converts the raw 0..65535 mixer value back to 0..1000. It multiplies first so the
			// division does not truncate to zero, e.g. 32767*1000/65535 = 499. The product is at
			// most 65,535,000, which fits in a uint.
			vol*=1000;
			vol/=65535;
			volume = (int)vol;
			return "OK:"; // OK
		}
		
		/// <summary>
		/// get 'masterVolume', after mixerOpen()
		/// </summary>
		/// <remarks>*** Difinitive Code for calling winmm func ***</remarks>
		private static uint _getMasterVolume(uint hMixer, out uint vol)
		{
			vol = 0;
			/* get the speakers line */
			MIXERLINE mxl = new MIXERLINE();
			mxl.cbStruct = (uint)
				System.Runtime.InteropServices.Marshal.SizeOf(
				 typeof(KjSoundNs.KjSound.MIXERLINE));
			mxl.dwComponentType = MixerLineCompoType.Dst_Speakers;
			uint ret = mixerGetLineInfo(hMixer, ref mxl,
				MixerGetLineinfoFlags.ComponentType);
			if(ret != 0) return ret;
			KjIopAlloc alloc = new KjIopAlloc();
			int cbMxc;
			System.IntPtr mxcBuf = alloc.StructureBuffer(
				 typeof(KjSoundNs.KjSound.MIXERCONTROL), out cbMxc);
		
			/// get volume information
			MIXERLINECONTROLS mlc = new MIXERLINECONTROLS();
			mlc.cbStruct = (uint)
				System.Runtime.InteropServices.Marshal.SizeOf(typeof(
				 MIXERLINECONTROLS));
			mlc.dwLineID = mxl.dwLineID;
			// With OneByType, this field carries the control type (volume), not an ID. The
			// matching control's real ID comes back in the MIXERCONTROL buffer.
			mlc.dwControlID = (uint)MixerControl.ctrlType_Volume;
			mlc.cControls = 1;
			mlc.pamxctrl = mxcBuf;
			mlc.cbmxctrl = (uint)cbMxc;
			ret = mixerGetLineControls(hMixer, ref mlc, 
				MixerGetLineControlsFlags.OneByType);
			if(ret != 0) return ret; // fail

			MIXERCONTROL mxc = 
				(MIXERCONTROL) System.Runtime.InteropServices.Marshal.PtrToStructure(
				mxcBuf, typeof(KjSoundNs.KjSound.MIXERCONTROL));
		
			/// Get Master Volume
			MIXERCONTROLDETAILS mcd = new MIXERCONTROLDETAILS();
			mcd.cbStruct = (uint)
				System.Runtime.InteropServices.Marshal.SizeOf(typeof(
				 MIXERCONTROLDETAILS));
			mcd.hwndOwner = 0;
			mcd.dwControlID = mxc.dwControlID;
			int i;
			mcd.paDetails = alloc.StructureBuffer(typeof(
				 KjSoundNs.KjSound.MIXERCONTROLDETAILS_UNSIGNED), out i);
			mcd.cbDetails = (uint)i;
			mcd.cChannels = 1;
			ret = mixerGetControlDetails(hMixer,ref mcd,
				MixerGetControlDetailsFlag.Value);
			if(ret != 0) return ret;
			MIXERCONTROLDETAILS_UNSIGNED mcdu = (MIXERCONTROLDETAILS_UNSIGNED)
				System.Runtime.InteropServices.Marshal.PtrToStructure
				( mcd.paDetails, typeof(
				  MIXERCONTROLDETAILS_UNSIGNED));
			vol = mcdu.dwValue;
			return 0; // OK
		}

		/// <summary>
		/// 'masterVolume', after call openMixer()
		/// 0:not mute, 1:mute, NG:possible
		/// </summary>
		private static int _getMuteState(uint hMixer)
		{
			try
			{
				/// get MIXER-line
				MIXERLINE mxl = new MIXERLINE();
				mxl.cbStruct = (uint)
					System.Runtime.InteropServices.Marshal.SizeOf(
					typeof(KjSoundNs.KjSound.MIXERLINE));
				mxl.dwComponentType = MixerLineCompoType.Dst_Speakers;
				uint ret = mixerGetLineInfo(hMixer, ref mxl,
					MixerGetLineinfoFlags.ComponentType);
				// Each failure returns a different negative code: -1 line, -2 control, -3 details,
				// -4 exception. This keeps them apart from the valid 0/1 mute values.
				if(ret != 0) return(-1);

				KjIopAlloc alloc = new KjIopAlloc();
				int cbMxc;
				System.IntPtr mxcBuf = alloc.StructureBuffer(
					typeof(KjSoundNs.KjSound.MIXERCONTROL), out cbMxc);


				/// get control information
				MIXERLINECONTROLS mlc = new MIXERLINECONTROLS();
				mlc.cbStruct = (uint)
					System.Runtime.InteropServices.Marshal.SizeOf(typeof(
					 MIXERLINECONTROLS));
				mlc.dwLineID = mxl.dwLineID;
				// With OneByType, this field holds the mute control type to look up. The real
				// control ID is read from the buffer afterwards.
				mlc.dwControlID = (uint)MixerControl.ctrlType_Mute;
				mlc.cControls = 1;
				mlc.pamxctrl = mxcBuf;
				mlc.cbmxctrl = (uint)cbMxc;
				ret = mixerGetLineControls(hMixer, ref mlc, 
					MixerGetLineControlsFlags.OneByType);
				if(ret != 0) return(-2);
				MIXERCONTROL mxc = 
					(MIXERCONTROL) System.Runtime.InteropServices.Marshal.PtrToStructure(
					mxcBuf, typeof(MIXERCONTROL));
		
				/// get Mute-flag data
				MIXERCONTROLDETAILS mcd = new MIXERCONTROLDETAILS();
				mcd.cbStruct = (uint)
					System.Runtime.InteropServices.Marshal.SizeOf(typeof(
					 MIXERCONTROLDETAILS));
				mcd.hwndOwner = 0;
				mcd.dwControlID = mxc.dwControlID;
				int i;
				mcd.paDetails = alloc.StructureBuffer(
					typeof(MIXERCONTROLDETAILS_BOOLEAN), out i);
				mcd.cbDetails = (uint)i;
				mcd.cChannels = 1;
				ret = mixerGetControlDetails(hMixer,ref mcd,
					MixerGetControlDetailsFlag.Value);
				if(ret != 0) return(-3);

				MIXERCONTROLDETAILS_BOOLEAN mcdu = 
					(MIXERCONTROLDETAILS_BOOLEAN)
					System.Runtime.InteropServices.Marshal.PtrToStructure
					( mcd.paDetails, 
					  typeof(MIXERCONTROLDETAILS_BOOLEAN));
				// fValue is the mute flag as reported by the driver, 0 for not muted and 1 for
				// muted.
				return mcdu.fValue;
			}catch{}
			return(-4);
		}


		/// <summary>
		/// 'masterVolume', after call openMixer()
		/// Return value : 0-success / other value : fail.
		/// </summary>
		private static int _setMuteState(uint hMixer, bool muteYes)
		{
			try
			{
				/// get MIXER-line
				MIXERLINE mxl = new MIXERLINE();
				mxl.cbStruct = (uint)
					System.Runtime.InteropServices.Marshal.SizeOf(
					 typeof(MIXERLINE));
				mxl.dwComponentType = MixerLineCompoType.Dst_Speakers;
				uint ret = mixerGetLineInfo(hMixer, ref mxl,
					MixerGetLineinfoFlags.ComponentType);
				// -1 to -4 follow the same step-by-step scheme as _getMuteState, with 0 meaning
				// success.
				if(ret != 0) return(-1);
				KjIopAlloc alloc = new KjIopAlloc();
				int cbMxc;
				System.IntPtr mxcBuf = alloc.StructureBuffer(
					typeof(MIXERCONTROL), out cbMxc);
		
				/// get control information
				MIXERLINECONTROLS mlc = new MIXERLINECONTROLS();
				mlc.cbStruct = (uint)
					System.Runtime.InteropServices.Marshal.SizeOf(
					 typeof(KjSoundNs.KjSound.MIXERLINECONTROLS));
				mlc.dwLineID = mxl.dwLineID;
				// With OneByType, this field is the mute control type to search for, not an ID.
				mlc.dwControlID = (uint)MixerControl.ctrlType_Mute;
				mlc.cControls = 1;
				mlc.pamxctrl = mxcBuf;
				mlc.cbmxctrl = (uint)cbMxc;
				ret = mixerGetLineControls(hMixer, ref mlc, 
					MixerGetLineControlsFlags.OneByType);
				if(ret != 0) return(-2);
				MIXERCONTROL mxc = 
					(MIXERCONTROL) System.Runtime.InteropServices.Marshal.PtrToStructure(
					mxcBuf, typeof(MIXERCONTROL));
		
				/// set Mute-flag data
				MIXERCONTROLDETAILS mcd = new MIXERCONTROLDETAILS();
				MIXERCONTROLDETAILS_BOOLEAN mcdb = new MIXERCONTROLDETAILS_BOOLEAN();
				if(muteYes)mcdb.fValue = 1;
				else mcdb.fValue = 0;
				mcd.cbStruct = (uint)
					System.Runtime.InteropServices.Marshal.SizeOf(typeof(
					 MIXERCONTROLDETAILS));
				mcd.hwndOwner = 0;
				mcd.dwControlID = mxc.dwControlID;
				int cb;
				mcd.paDetails = alloc.StructureToPtr(mcdb, out cb);
				mcd.cbDetails = (uint)cb;
				mcd.cChannels = 1;
				ret = mixerSetControlDetails(hMixer,ref mcd,
					MixerSetControlDetailsFlag.Value);
				if(ret != 0) return(-3);
				return 0;
			}catch{}
			return(-4);
		}


		//////////////////////////////////////////////
		private TorveNix.MonitoredInt _midi_theEnd
			= new TorveNix.MonitoredInt(true);
		

		/// <summary>
		/// Constructor(1)
		/// </summary>
		public KjSound()
		{
			_log = null;
			// 64 slots bound how many playWav_byThread sounds can be pending at once.
			_playWav_thd = new System.Threading.Thread[64];
			for(int i=0; i<_playWav_thd.Length; i++)
			{
				_playWav_thd[i] = null;
			}
		}
		/// <summary>
		/// Destructor
		/// </summary>
		~KjSound()
		{
			// The finalizer releases the sequencer and worker threads if the caller never stopped
			// them.
			close_seqr();
			stopWav();
		}


		#region Link to the Log
		/// <summary>
		/// my log database
		/// </summary>
		private TorveNix.DbgLog _log;
		/// <summary>
		/// property( my log database )
		/// </summary>
		public TorveNix.DbgLog Log
		{ get{ return _log; } set{ _log = value; } }
		
		/// <summary>
		/// report log message (inner-use)
		/// </summary>
		private void log(string mess)
		{
			if(_log == null) return;
		
			_log.wLog("[KjSound]" + mess);
		}
		/// <summary>
		/// report log message (inner-use)
		/// </summary>
		private void eLog(string str, System.Exception ex)
		{
			if(_log == null) return;
		
			if(ex != null)
				_log.wLog("[!][KjSound]" + str + ": \r\n" + ex.ToString());
			else
				_log.wLog("[!][KjSound]" + str);
		}
		#endregion
		

		private System.Threading.Thread[]
		   _playWav_thd = new System.Threading.Thread[64];


		/// <summary>
		/// dispose of sequencer
		/// </summary>
		private void close_seqr()
		{
			log("[close_seqr] Enter.");
			if(_seqr != null)
			{
				// Stop and Dispose are tried separately so a failure in Stop does not skip
				// Dispose.
				try{ _seqr.Stop(); }catch{}
				try{ _seqr.Dispose(); }catch{}
			}
			_seqr = null;
			System.Threading.Thread.Sleep(0);
		}


		private static TorveNix.MonitoredInt _playWav_goSign
			= new MonitoredInt(0);


		private System.Threading.Thread _midiThd;
		private string _midi_fname;
		/// <summary>
		/// play midi file
		/// fname : the path of the target file. Keywords(%Hello%...) available.
		/// </summary>
		public void playMidi(string fname)
		{
			// Only one MIDI playback at a time: the previous thread and its sequencer are torn
			// down before _seqr is replaced.
			if(_midiThd!= null)
			{
				try{ _midiThd.Abort(); }catch{}
			}
			close_seqr();
			this._midi_fname = KjLog.convert_Keywords(fname);
			_midiThd = new System.Threading.Thread(playMidi_thd);

			// Cleared before the thread starts so its wait loop runs. stopMidi or the time cap
			// sets it true to end playback.
			_midi_theEnd.setFalse();
			if(_midiThd != null)
			{
				 _midiThd.IsBackground = true;
				 _midiThd.Start();
			}
		}
		private KjMidSeq.Sequencer _seqr;
		private void playMidi_thd()
		{
			string prtc="[playMidi_thd]";
			int palaTime=0;
			
			try
			{
				log(prtc+ KjString.str_Enter);

				_seqr = new Sequencer();

		        /** Set the MIDI sequence **/
				log(prtc + " Let's create MidiFileReader("+_midi_fname+");");
				KjMidSeq.MidiFileReader r = new KjMidSeq.MidiFileReader(
					_midi_fname, this._log);
				_seqr.Sequence = r.Sequence;
				log(prtc + " Let's Start()!");
				_seqr.Start();
				log(prtc + " DONE Start(), Enter waiting loop...");
				while (_midi_theEnd.isFalse)
				{
					System.Threading.Thread.Sleep(50);
					palaTime+= 50;
					// Playback is capped at 10 minutes: 12000 sleeps of 50 ms each, after which
					// the loop ends on its own.
					if(palaTime > (10*60*1000))
					{
						_midi_theEnd.setTrue();
					}
				}
			}catch(System.Exception ex) { eLog(prtc, ex); }

			// Runs after both normal end and exceptions, so the sequencer is always stopped and
			// disposed.
			close_seqr();

			// Clearing this lets the next playMidi skip aborting a thread that has already ended.
			_midiThd = null;
			log(prtc+KjString.str_End);
		}


		/// <summary>
		/// stop playMidi()
		/// </summary>
		public void stopMidi()
		{
			_midi_theEnd.setTrue();
		}

		/// <summary>
		/// stop playWav_byThread()
		/// </summary>
		public void stopWav()
		{
			for(int i=0; i<_playWav_thd.Length; i++)
			{
				if(_playWav_thd[i] != null)
				{
					// Each slot is cleared even if Abort throws, so the slot becomes free again.
					try{ _playWav_thd[i].Abort(); }catch{}
					_playWav_thd[i] = null;
				}
			}
		}
	}// end of class
}
