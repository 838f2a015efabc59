/*
 * Holds a UI color theme chosen by name, a set of sound-cue file paths with a mute switch, and the
 * logic to open a URL or HTML file in a configured program, plus a palette quantizer for images.
 * ColorPack's constructor applies a theme through setBackColor, which writes all nine color fields
 * together and sets IsDark, and read-only properties then expose them. Sound calls are routed by
 * file extension to KjSound, and mute is honored only when the caller passes conditional as true.
 * execWebApp resolves a program through plMngr and falls back to opening the target by verb unless
 * verbOpenEnable is false. ixlarenPaletteQuantizer maps each pixel to the nearest entry of a fixed
 * palette and caches the result by ARGB value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using TorveNix;
using PellaLin;
using KjSoundNs;

namespace KjFormClassNs
{
	//////////////////////////////////////////////////////////
	// ColorPack ■カラーパック・クラス
	//////////////////////////////////////////////////////////
	public class ColorPack
	{
		/// <summary>
		/// Optional logger; log and eLog do nothing while it is null, and eLog adds "[!]" to mark
		/// errors.
		/// </summary>
		TorveNix.DbgLog _log;
		void log(string str)
		{
			if (this._log == null)
			{ return; }
			this._log.wLog("[ColorPack]" + str);
		}
		void eLog(string str)
		{
			if (this._log == null)
			{ return; }
			this._log.wLog("[!][ColorPack]" + str);
		}

		/// <summary>
		/// When plMngr is null, execWebApp skips every lookup and goes straight to the verb-open
		/// fallback, and execWeb_byAppkeys returns false.
		/// </summary>
		public ProccessLaunchManager plMngr;
		public string CtrlDir;
		public string WorkDir;
		public string HelpDir;
		public registryFile Reg;
		public object OptionalObj;

		/// <summary>
		/// Set only by setBackColor: true for the black and navy themes, false otherwise.
		/// </summary>
		bool _isDark;
		public bool IsDark
		{
			get
			{ return this._isDark; }
		}


		/// <summary>
		/// The constructor calls setBackColor at once, so these initial values are replaced; the
		/// effective defaults are those of its fallback branch.
		/// </summary>
		Color back0 = Color.White;
		Color back0alt = Color.WhiteSmoke;
		Color gradBright = Color.White;
		Color gradDark1 = Color.LightGray;
		Color gradDark2 = Color.AliceBlue;

		Color font0 = Color.Black;
		Color font1 = Color.Gray;
		Color back1 = Color.AliceBlue;
		Color back2 = Color.Lavender;

		/// <summary>
		/// Shares the logger passed to the constructor.
		/// </summary>
		KjSound _sound = new KjSound();

		/// <summary>
		/// The path strings are passed unchanged, "{{windir}}" placeholder included, to KjSound or
		/// KjFile.Exists; nothing in this class expands it.
		/// </summary>
		string _chimeCopy = "{{windir}}\\Media\\chimes.wav";
		string _chimeDel = "{{windir}}\\Media\\recycle.wav";
		string _chimeMove = "{{windir}}\\Media\\Windows XP Print complete.wav";
		string _chimeNetw = "{{windir}}\\Media\\ringin.wav";
		string _chimeWarn = "{{windir}}\\Media\\ding.wav";
		
		/// <summary>
		/// Only calls made with conditional true consult this flag; the playWave* helpers all pass
		/// true.
		/// </summary>
		bool _muteMode =false;

		/// <summary>
		/// The logger is stored before setBackColor runs; a null str gives the white fallback
		/// theme.
		/// </summary>
		public ColorPack(string str, DbgLog log)
		{
			this._log = log;
			this._sound.Log = log;
			this.setBackColor(str);
		}
		/// <summary>Theme by name, as backColor = "navy".</summary>
		public string backColor { set { this.setBackColor(value); } }
		public void setBackColor(string str)
		{
			// Each recognized name assigns every color field and returns, so the fallback below
			// runs only for null or an unmatched name such as "Blue".
			if (str != null)
			{
				KjString ks1 = new KjString(str);
				ks1.useLatter(':');	// RGB#c0c0c0:Blue -> Blue

				// Dark themes: white primary font on black or navy backgrounds.
				if (ks1.Equals_igC("black"))
				{
					this.back0 = Color.Black;
					this.back0alt = Color.FromArgb(0, 0, 30);
					this.gradBright = Color.LightBlue;
					this.gradDark1 = Color.Black;
					this.gradDark2 = Color.FromArgb(0, 0, 40);

					this.font0 = Color.White;
					this.font1 = Color.DarkGray;
					this.back1 = Color.MidnightBlue;
					this.back2 = Color.Navy;
					this._isDark = true;
					return;
				}
				else if (ks1.Equals_igC("navy"))
				{
					this.back0 = Color.FromArgb(0, 0, 60);
					this.back0alt = Color.FromArgb(0, 0, 30);
					this.gradBright = Color.LightBlue;
					this.gradDark1 = Color.FromArgb(0, 0, 40);
					this.gradDark2 = Color.Navy;

					this.font0 = Color.White;
					this.font1 = Color.LightBlue;
					this.back1 = Color.MidnightBlue;
					this.back2 = Color.Black;
					this._isDark = true;
					return;
				}
				else if (ks1.Equals_igC("lgreen"))
				{
					// Light themes keep a black primary font and use near-white tints of one hue.
					this.back0 = Color.FromArgb(240, 255, 240);
					this.back0alt = Color.FromArgb(255, 255, 255);
					this.gradBright = Color.FromArgb(246, 255, 246);
					this.gradDark1 = Color.FromArgb(208, 255, 208);
					this.gradDark2 = Color.FromArgb(224, 255, 224);

					this.font0 = Color.Black;
					this.font1 = Color.LightGreen;
					this.back1 = Color.FromArgb(240, 255, 234);
					this.back2 = Color.FromArgb(234, 255, 240);
					this._isDark = false;
					return;
				}
				else if (ks1.Equals_igC("lcyan"))
				{

					this.back0 = Color.FromArgb(240, 240, 255);
					this.back0alt = Color.FromArgb(255, 255, 255);
					this.gradBright = Color.FromArgb(246, 246, 255);
					this.gradDark1 = Color.FromArgb(208, 208, 255);
					this.gradDark2 = Color.FromArgb(224, 224, 255);

					this.font0 = Color.Black;
					this.font1 = Color.LightCyan;
					this.back1 = Color.FromArgb(240, 234, 255);
					this.back2 = Color.FromArgb(234, 240, 255);
					this._isDark = false;
					return;
				}
			}
			// fall back to white as default
			this.back0 = Color.White;
			this.back0alt = Color.WhiteSmoke;
			this.gradBright = Color.White;
			this.gradDark1 = Color.Gray;
			this.gradDark2 = Color.LightSkyBlue;

			this.font0 = Color.Black;
			this.font1 = Color.LightGray;
			this.back1 = Color.AliceBlue;
			this.back2 = Color.Lavender;
			this._isDark = false;
		}
		/// <summary>
		/// No setters: colors change only through backColor or setBackColor, which keeps the nine
		/// values consistent with each other.
		/// </summary>
		public Color Back0
		{
			get
			{ return this.back0; }
		}
		public Color Back0alt
		{
			get
			{ return this.back0alt; }
		}
		public Color GradBright
		{
			get
			{ return this.gradBright; }
		}
		public Color GradDark1
		{
			get
			{ return this.gradDark1; }
		}
		public Color GradDark2
		{
			get
			{ return this.gradDark2; }
		}


		public Color Back1
		{
			get
			{ return this.back1; }
		}
		public Color Back2
		{
			get
			{ return this.back2; }
		}

		public Color Font0
		{
			get
			{ return this.font0; }
		}
		public Color Font1
		{
			get
			{ return this.font1; }
		}


		public bool Mute
		{
			get { return this._muteMode; }
			set { this._muteMode = value; }
		}
		public string ChimeCopy
		{
			get { return this._chimeCopy; }
			set { this._chimeCopy = value; }
		}
		public string ChimeMove
		{
			get { return this._chimeMove; }
			set { this._chimeMove = value; }
		}
		public string ChimeDel
		{
			get { return this._chimeDel; }
			set { this._chimeDel = value; }
		}
		public string ChimeNetworkError
		{
			get { return this._chimeNetw; }
			set { this._chimeNetw = value; }
		}
		public string ChimeWarning
		{
			get { return this._chimeWarn; }
			set { this._chimeWarn = value; }
		}
		/// <summary>
		/// A file with any other extension, for example ".mp3", returns false without being played.
		/// </summary>
		public bool playSound(string soundFile, bool conditional)
		{
			KjString ks = new KjString(soundFile);
			if (ks.EndsWith_igC(".mid") || ks.EndsWith_igC(".midi"))
			{ return this.playMidi(soundFile,conditional); }
			else if (ks.EndsWith_igC(".wav") || ks.EndsWith_igC(".wave"))
			{ return this.playWave(soundFile,conditional); }
			return false;
		}
		/// <summary>
		/// When muted and conditional, nothing plays and the result is only whether the file
		/// exists, so callers get the same answer as an unmuted call for an existing file;
		/// otherwise the result comes from playWav_byThread, and any exception becomes false.
		/// </summary>
		public bool playWave(string wavFile, bool conditonal)
		{ 
			try
			{
				if (conditonal && this._muteMode)
				{
					// Check existence only
					if (KjFile.Exists(wavFile, true) == true)
					{ return true; }
					return false;
				}
				return this._sound.playWav_byThread(wavFile);
			}
			catch { }
			return false;
		}
		/// <summary>
		/// Exceptions from KjSound are discarded.
		/// </summary>
		public void stopWav()
		{
			try
			{ this._sound.stopWav(); }
			catch {}
		}
		/// <summary>
		/// The result is discarded, so a missing chime file passes silently.
		/// </summary>
		public void playWaveCopy()
		{
			playWave( this.ChimeCopy,true );
		}
		public void playWaveMove()
		{
			playWave( this.ChimeMove,true );
		}
		public void playWaveDel()
		{
			playWave( this.ChimeDel,true );
		}
		public void playWaveNetworkError()
		{
			playWave( this.ChimeNetworkError,true );
		}
		public void playWaveWarning()
		{
			playWave( this.ChimeWarning,true );
		}

		/// <summary>
		/// Unlike playWave, existence is checked first in every case: a missing file gives false
		/// even when muted, and a muted call with an existing file returns true without playing.
		/// </summary>
		public bool playMidi(string midiFile, bool conditonal)
		{ 
			try
			{
				if (KjFile.Exists(midiFile, true) == false)
				{ return false; }
				if (conditonal && this._muteMode)
				{ return true; }
				this._sound.playMidi(midiFile);
				return true;
			}
			catch { }
			return false;
		}
		public void stopMidi()
		{
			try
			{ this._sound.stopMidi(); }
			catch {}
		}


		/// <summary>
		/// Both short overloads pass no preferred app key or extension info; this one also enables
		/// the verb-open fallback.
		/// </summary>
		public bool execWebApp(string url_or_htmlfile)
		{
			return execWebApp(url_or_htmlfile, true, null, null);
		}
		public bool execWebApp(string url_or_htmlfile, bool verbOpenEnable)
		{
			return execWebApp(url_or_htmlfile, verbOpenEnable, null, null);
		}
		/// <summary>
		/// Resolution order: the preferred app key, then host rules for a URL or extension rules
		/// for a local file, then extension rules again if the path still does not exist; failure
		/// to find or launch falls back to goWithVerb unless verbOpenEnable is false.
		/// </summary>
		public bool execWebApp(string url_or_htmlfile, bool verbOpenEnable, string appkey_prefer, string extensionInfo_prefer)
		{
			string msg = "[execWebApp]";
			try
			{
				log(msg+ KjString.str_Enter +", " + url_or_htmlfile);
				if (this.plMngr == null)
				{
					if (verbOpenEnable == false)
					{ return false; }
					log(msg+" plMngr null, do goWithVerb()");
					KjGoProcess kgps = new KjGoProcess();
					if (kgps.goWithVerb(url_or_htmlfile,null) == true)
					{ return true; }
					return false;
				}
				string prog_fullpath = null;
				string precedeArgs = null;
				// 1: Fetch app_path/arg by app_key
				while(appkey_prefer != null)
				{
					// getAppPath takes the key by ref, so getAppArg receives whatever it leaves in
					// appkey_prefer. Every path in the loop breaks, so it runs at most once.
					prog_fullpath = this.plMngr.AppInf.getAppPath(ref appkey_prefer,true);
					if (prog_fullpath == null)
					{ break; }
					if (precedeArgs == null)
					{ precedeArgs = this.plMngr.AppInf.getAppArg(appkey_prefer,true); }
					break;
				}
				// 2: Fetch app_path/arg by http url. (before fileExists)url info is prior when url_or_htm is urlstr and local_file. that extension is often html/web.
				if (prog_fullpath == null)
				{
					// A target that is not an existing local file is treated as a URL; arguments
					// returned by the host rule through out take priority over the app key's
					// arguments.
					if (KjFile.Exists(url_or_htmlfile,true) == false)
					{
						string did = this.plMngr.HstRel.get_webAppKey(url_or_htmlfile, out precedeArgs);
						if (did != null)
						{
							prog_fullpath = this.plMngr.AppInf.getAppPath(ref did,true);
							if (prog_fullpath != null && precedeArgs == null)
							{ precedeArgs = this.plMngr.AppInf.getAppArg(did,true); }
						}
						log(msg+" appKey="+did +" appFullpath="+ prog_fullpath +", precedeArgs="+ precedeArgs);
					}
					else
					{
						// chek extensionInfo as prefer for fetch url type. because there is like .mql http:// not .mql file.
						prog_fullpath = this.plMngr.ExtRel.getApplication(extensionInfo_prefer, out precedeArgs);
						// The preferred extension info is tried first, then the file's own
						// extension info if that program path does not exist.
						if (KjFile.Exists(ref prog_fullpath,true) == false)
						{
							string did = this.plMngr.ExtRel.getExtensionInfo( url_or_htmlfile );
							prog_fullpath = this.plMngr.ExtRel.getApplication(did, out precedeArgs);
						}
						log(msg+" localfile, appFullpath="+ prog_fullpath +", precedeArgs="+ precedeArgs);
					}
				}

				// 3: get prog_fullpath in ext_inf
				if (KjFile.Exists(ref prog_fullpath,true) == false)
				{
					// Reached whenever the path from the earlier steps does not exist; precedeArgs
					// is overwritten by the out argument here.
					prog_fullpath = this.plMngr.ExtRel.getApplication(extensionInfo_prefer, out precedeArgs);
					if (KjFile.Exists(ref prog_fullpath,true) == false)
					{
						string did = this.plMngr.ExtRel.getExtensionInfo( url_or_htmlfile );
						prog_fullpath = this.plMngr.ExtRel.getApplication(did, out precedeArgs);
					}
					// Nothing was found by any lookup.
					if (KjFile.Exists(ref prog_fullpath,true) == false)
					{
						if (verbOpenEnable == false)
						{ return false; }
						log(msg+" NotFound "+ prog_fullpath +", do goWithVerb()");
						KjGoProcess kgp = new KjGoProcess();
						return kgp.goWithVerb(url_or_htmlfile, null);
					}
					log(msg+" Got appFullpath="+ prog_fullpath);
				}
				// 3: create webAppArgs.
				string webApp_args = this.plMngr.ExtRel.create_launchArg(precedeArgs, url_or_htmlfile);
				log(msg+" launchingArgs="+ webApp_args);

				// 4: exec live script, html with webApp.
				if (this.plMngr.ExtRel.execApp(prog_fullpath, webApp_args) == false)
				{
					// A launch reported as failed falls back to verb open, as the other failure
					// paths do.
					if (verbOpenEnable == false)
					{ return false; }
					log(msg+" execApp() false, do goWithVerb()");
					KjGoProcess kgp = new KjGoProcess();
					return kgp.goWithVerb(url_or_htmlfile, null);
				}
				return true;
			}
			catch (Exception ex)
			{ eLog(msg+ ex.ToString()); }
			// After any exception the verb fallback runs again, guarded by its own try so that a
			// second failure returns false.
			if (verbOpenEnable == false)
			{ return false; }
			try
			{
				KjGoProcess kgp = new KjGoProcess();
				return kgp.goWithVerb(url_or_htmlfile, null);
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Tries the keys in order and takes the first one for which getAppPath returns a path.
		/// There is no verb fallback. An empty array returns false, and a null array returns false
		/// through the catch.
		/// </summary>
		public bool execWeb_byAppkeys(string url_or_htmlfile, string[] appkeys)
		{
			string msg = "[execWeb_byAppkeys]";
			try
			{
				log(msg + " Enter, "+ url_or_htmlfile);
				if (this.plMngr == null)
				{ return false; }
				int i;
				string prog_fullpath = null;
				string appkey = null;
				for (i = 0; i < appkeys.Length; i++)
				{
					log(msg+" checking "+ appkeys[i] +" ...");
					// The element is passed by ref, so appkeys[i] is read after the call, when the
					// key is stored for getAppArg.
					prog_fullpath = this.plMngr.AppInf.getAppPath(ref appkeys[i],false);
					if (prog_fullpath != null)
					{
						appkey = appkeys[i];
						break;
					}
				}
				if (prog_fullpath == null)
				{ return false; }
				if (KjFile.Exists(ref prog_fullpath,true) == false)
				{ return false; }
				string precedeArgs = this.plMngr.AppInf.getAppArg(appkey,false);
				// 3: create launchArgs.
				string app_args = this.plMngr.ExtRel.create_launchArg(precedeArgs, url_or_htmlfile);
				log(msg+" launchingArgs="+ app_args);

				// 4: exec live script, html with webApp.
				if (this.plMngr.ExtRel.execApp(prog_fullpath, app_args) == false)
				{ return false; }
				return true;
			}
			catch {}
			return false;
		}

	}


	public class ixlarenPaletteQuantizer : ixlarenQuantizer
	{
		private Hashtable _colorMap;
		private System.Drawing.Color[] _colors;

		/// <summary>
		/// The palette ArrayList is copied into a Color array; CopyTo throws InvalidCastException
		/// if an element is not a Color.
		/// </summary>
		public ixlarenPaletteQuantizer(ArrayList palette) : base(true)
		{
			_colorMap = new Hashtable();
			_colors = new Color[palette.Count];
			palette.CopyTo(_colors);
		}

		protected unsafe override byte QuantizePixel(ixlarenQuantizer.Color32* pixel)
		{
			byte colorIndex = 0;
			// The cache key is the full ARGB value, so pixels with the same RGB but a different
			// alpha are matched and cached separately.
			int colorHash = pixel->ARGB;

			// Check if the color is already in the lookup table
			if (_colorMap.ContainsKey(colorHash))
				colorIndex = (byte)_colorMap[colorHash];
			else
			{
				// Not found - loop through the palette and find the nearest match.
				// Firstly check for an Alpha match between the target and palette as
				// Genetic quantizers might palettize speudo transparent pixels

				if (pixel->Alpha == 0)
				{
					// A fully transparent pixel takes the first palette entry whose alpha is 0, or
					// index 0 if there is none.
					for (int index = 0; index < _colors.Length; index++)
					{
						System.Drawing.Color color = _colors[index];
						if (color.A == 0)
						{
							colorIndex = (byte)index;
							break;
						}
					}
				}
				else
				{
					// The nearest entry is chosen by squared RGB distance, ignoring alpha, and the
					// strict comparison keeps the earlier index on ties. Example: for pixel
					// (10,20,30), black scores 100+400+900=1400 and (16,16,16) scores
					// 36+16+196=248, so (16,16,16) wins.
					int nearestDistance = int.MaxValue;
					int red = pixel->Red;
					int green = pixel->Green;
					int blue = pixel->Blue;

					for (int index = 0; index < _colors.Length; index++)
					{
						System.Drawing.Color paletteColor = _colors[index];

						int redDistance = paletteColor.R - red;
						int greenDistance = paletteColor.G - green;
						int blueDistance = paletteColor.B - blue;

						int distance = (redDistance * redDistance) +
							(greenDistance * greenDistance) +
							(blueDistance * blueDistance);

						if (distance < nearestDistance)
						{
							colorIndex = (byte)index;
							nearestDistance = distance;

							// And if it's an exact match, exit the loop
							if (distance == 0)
								break;
						}
					}
				}
				// The result is stored so that later pixels with the same ARGB skip the search;
				// the cache lasts as long as the quantizer.
				_colorMap.Add(colorHash, colorIndex);
			}
			return colorIndex;
		}

		/// <summary>
		/// Copies the fixed colors into the given palette in order, so the palette must have at
		/// least as many entries as _colors.
		/// </summary>
		protected override System.Drawing.Imaging.ColorPalette GetPalette(ColorPalette palette)
		{
			// No need to recaluate the palette - we know what it is to begin with
			for (int index = 0; index < _colors.Length; index++)
				palette.Entries[index] = _colors[index];
			return palette;
		}

	}
}
