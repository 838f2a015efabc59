/*
 * Builds the sound settings dialogs (event chimes, hourly clock chime, master volume and wave
 * volume) on a shared KjInputForm and writes the results back through the owning Form1's
 * ConfigEditor, Colors and Reg. Each show_ method fills the lists or controls, registers an end
 * handler and shows the form modally; the handler runs with the user's selections once the form
 * closes. The volume dialogs save the starting values in UserInt0/UserInt1 before showing. Their
 * trackbar and checkbox callbacks change the volume at once, and the end handler puts the saved
 * values back when result is false. The chime lists come from the controller folder, My Music and
 * My Documents.
 */
namespace RenvoTix
{
	using System;
	using System.Windows.Forms;

	using TorveNix;
	using KjFormClassNs;
	using KjSoundNs;


	internal class Form1_optionsSound
	{
		/// <summary>
		/// Owner form, which supplies the window position, directories, Config, ConfigEditor,
		/// Colors, Reg and the logger.
		/// </summary>
		private Form1 _f1 = null;
		/// <summary>
		/// Copied from f1.Log once, in the constructor; it may be null, and then both log helpers
		/// drop their messages.
		/// </summary>
		private TorveNix.DbgLog _log = null;

		/// <summary>
		/// Both helpers prefix the class tag, and eLog adds "[!]" to mark errors, so entries from
		/// this class can be found in a shared log.
		/// </summary>
		private void log(string str)
		{
			if(_log == null) return;
			_log.wLog("[Form1_optionsSound]" + str);
		}
		private void eLog(string str)
		{
			if(_log == null) return;
			_log.wLog("[!][Form1_optionsSound]" + str);
		}


		public Form1_optionsSound(Form1 f1)
		{
			this._f1 = f1;
			this._log = f1.Log;
		}


		/// <summary>
		/// ディレクトリ内の waveファイル、midiファイルを、StringUtilへ格納する。
		/// </summary>
		/// <param name="su"></param>
		/// <param name="dir"></param>
		/// <param name="mode"> 1:wav, 2:midi, 3:both </param>
		private void collectChimeFiles(ref TorveNix.StringUtil su, string dir, int mode)
		{
			TorveNix.StringUtil su2;

			// Mode is tested bit by bit: 3 runs both branches, 1 collects only .wav/.wave and 2
			// collects only .mid/.midi.
			if((mode & 1) == 1)
			{
				// Each extension needs its own wildcard query; moveFrom adds each result to su, so
				// su keeps growing across all calls for the three folders.
				su2 = TorveNix.KjDir.get_fileList(dir, "*.wav", -1);
				su.moveFrom(su2);

				su2 = TorveNix.KjDir.get_fileList(dir, "*.wave", -1);
				su.moveFrom(su2);
			}
			if((mode & 2) == 2)
			{
				su2 = TorveNix.KjDir.get_fileList(dir, "*.mid", -1);
				su.moveFrom(su2);

				su2 = TorveNix.KjDir.get_fileList(dir, "*.midi", -1);
				su.moveFrom(su2);
			}
		}


		/// <summary>
		/// プロセスの鳴り音に関するダイアログを表示
		/// </summary>
		public void show_chimeSettingDialog()
		{
			try
			{
				// 各フォルダ内のファイルをまとめる
				TorveNix.StringUtil su1 = new TorveNix.StringUtil(null,0);
				TorveNix.StringUtil su2 = new TorveNix.StringUtil(null,0);
				TorveNix.StringUtil su3 = new TorveNix.StringUtil(null,0);

				// This display text is stored like a file name; the end handlers rely on it not
				// passing the file check, so choosing it writes "stop".
				string NoChime = "No Chime (鳴らさない)";


				// 1. 
				string fname1  = this._f1.Config.getValue_igC(
					"RenvoTix.wav.onStart",
					_f1.CtrlDir + @"\arabesq.mid");
				// あれば、配列 0番に。
				if(! TorveNix.KjFile.Exists(fname1, true)){
					// The current chime goes first only if it still exists on disk; otherwise
					// NoChime heads the list. Either way the first entry shows the current state.
					su1.add(NoChime);
				}else{
					su1.add(fname1);
					su1.add(NoChime);
				}

				// コントローラーのフォルダから
				this.collectChimeFiles(ref su1, this._f1.CtrlDir, 3);
				// マイミュージックから
				this.collectChimeFiles(ref su1, TorveNix.KjDir.myMusic, 3);
				// マイドキュメントから
				this.collectChimeFiles(ref su1, TorveNix.KjDir.myDocDir, 3);


				// 2.
				string fname2  = this._f1.Colors.ChimeCopy;
				// ChimeCopy is read from Colors, not Config, and chimeSettings_Ev updates both, so
				// reopening shows the last saved choice.
				if(! TorveNix.KjFile.Exists(fname2, true)){
					su2.add(NoChime);
				}else{
					su2.add(fname2);
					su2.add(NoChime);
				}

				// コントローラーのフォルダから
				this.collectChimeFiles(ref su2, this._f1.CtrlDir, 3);
				// マイミュージックから
				this.collectChimeFiles(ref su2, TorveNix.KjDir.myMusic, 3);
				// マイドキュメントから
				this.collectChimeFiles(ref su2, TorveNix.KjDir.myDocDir, 3);


				// 3. 
				string fname3  = this._f1.Colors.ChimeDel;
				if(! TorveNix.KjFile.Exists(fname3, true)){
					su3.add(NoChime);
				}else{
					su3.add(fname3);
					su3.add(NoChime);
				}

				// コントローラーのフォルダから
				this.collectChimeFiles(ref su3, this._f1.CtrlDir, 3);
				// マイミュージックから
				this.collectChimeFiles(ref su3, TorveNix.KjDir.myMusic, 3);
				// マイドキュメントから
				this.collectChimeFiles(ref su3, TorveNix.KjDir.myDocDir, 3);



				// 入力フォームを構築。
				KjFormClassNs.KjInputForm f = new KjInputForm(_f1.Left + 10,_f1.Top + 10, "View部起動時、文字列コピー時、メール廃棄時に鳴らすチャイムを設定します。", "Chime Settings: View部起動時などに鳴らすチャイムの設定", this._f1.Colors);				
				// Slots 1 to 3 come back as ev.Select1 to ev.Select3 in chimeSettings_Ev, so the
				// order must stay in step with the handler.
				f.set_selectList(1, ref su1, "OnStart: 「プロセルピナ」起動時のチャイム", false);
				f.set_selectList(2, ref su2, "OnCopy: コピー時のチャイム", false);
				f.set_selectList(3, ref su3, "OnDelete: 削除時のチャイム", false);

				f.Obligatory = 7;

				// Browse mode 'f', starting in CtrlDir, lets the user pick a file that is not in
				// the lists; each slot gets the same three filters.
				f.set_browseMode(1, 'f', _f1.CtrlDir);
				f.set_fileFilter(1, "Wave file", "wav"); f.set_fileFilter(1, "Midi file", "mid,midi"); f.set_fileFilter(1, "All file", "*");
				f.set_browseMode(2, 'f', _f1.CtrlDir);
				f.set_fileFilter(2, "Wave file", "wav"); f.set_fileFilter(2, "Midi file", "mid,midi"); f.set_fileFilter(2, "All file", "*");
				f.set_browseMode(3, 'f', _f1.CtrlDir);
				f.set_fileFilter(3, "Wave file", "wav"); f.set_fileFilter(3, "Midi file", "mid,midi"); f.set_fileFilter(3, "All file", "*");


				// イベント処理メソッドを指定
				KjInputForm.InputEndEventHandler closeev = new KjInputForm.InputEndEventHandler( this.chimeSettings_Ev );
				f.addEv_OnInputEnd(closeev);

				f.HelpPage = this._f1.HelpDir + @"\chimeSettings.html";

				// Modal; any exception while scanning folders or building the form is logged and
				// no dialog is shown.
				f.ShowDialog(this._f1);
			}
			catch(Exception e)
			{
				this.eLog("[show_chimeSettingDialog]" + e.ToString());
			}
		}

		/// <summary>
		/// 入力フォームを閉じたときの処理
		/// </summary>
		/// <param name="s"></param>
		/// <param name="ev"></param>
		private void chimeSettings_Ev(object s, KjFormClassNs.InputEndEventArgs ev)
		{
			// When result is false, nothing is written and the old settings stay.
			if(ev.result == false) return;
			
			// 1.
			// プロセス起動時のチャイム、ファイルが存在しなければ、 stop
			string str1 = ev.Select1;
			// Any entry that is not an existing file, including the NoChime text, becomes "stop".
			// The start chime goes only to the config, while the copy and delete chimes below also
			// update Colors.
			if(! TorveNix.KjFile.Exists(str1, true)) str1 = "stop";
			// Controllerに入力
			this._f1.ConfigEditor.replaceOneLine("RenvoTix.wav.onStart", str1, true);

			// 2.
			//コピー時のチャイム
			str1 = ev.Select2;
			if(! TorveNix.KjFile.Exists(str1, true)) str1 = "stop";
			// Controllerに入力
			this._f1.ConfigEditor.replaceOneLine("RenvoTix.wav.onCopy", str1, true);
			// Colors is updated so the new choice, or "stop", takes effect without reloading the
			// config.
			this._f1.Colors.ChimeCopy = str1;

			// 3.
			// 削除時のチャイム
			str1 = ev.Select3;
			if(! TorveNix.KjFile.Exists(str1, true)) str1 = "stop";
			// Saved under the onTrash key, although the dialog reads its current value from
			// Colors.ChimeDel.
			this._f1.ConfigEditor.replaceOneLine("RenvoTix.wav.onTrash", str1, true);
			this._f1.Colors.ChimeDel = str1;
		}



		/// <summary>
		/// 時報の設定
		/// </summary>
		public void show_setHourlyClockChimeDialog()
		{
			try
			{
				TorveNix.StringUtil su1 = new TorveNix.StringUtil(null,0);
				TorveNix.StringUtil su2 = new TorveNix.StringUtil(null,0);
				TorveNix.StringUtil su3 = new TorveNix.StringUtil(null,0);
				string str;


				// 入力フォームを構築。
				KjInputForm f = new KjInputForm(
					_f1.Left+10,
					_f1.Top+10,
					"毎時００分に鳴らすチャイムを設定します。", "Clock Chime Settings", this._f1.Colors);

	
				// 1.
				// 時報の配列 1番。
				string str0 = "No Chime (鳴らさない)";
				// Adds the current clock chime first, defaulting to the NoChime text; Contains_igC
				// stops the NoChime text from appearing twice when it is already the stored value.
				string str1 = this._f1.Config.getValue_igC("RenvoTix.wav.clock", str0);
				su1.add(str1);
				if(! su1.Contains_igC(str0))	su1.add(str0);
				// コントローラーのフォルダから
				this.collectChimeFiles(ref su1, this._f1.CtrlDir, 1);
				// マイミュージックから
				this.collectChimeFiles(ref su1, TorveNix.KjDir.myMusic, 1);
				// マイドキュメントから
				this.collectChimeFiles(ref su1, TorveNix.KjDir.myDocDir, 1);
				f.set_selectList(1, ref su1, "Wave file: 時報に使用するファイル", false);
				f.set_browseMode(1, 'f', _f1.CtrlDir);
				f.set_fileFilter(1, "Wave file", "wav,wave");
				f.set_fileFilter(1, "All file", "*");


				// 2.
				su2.add("Set: 時報に設定する");
				su2.add("Test: 1回鳴らす (設定しない)");
				f.set_selectList(2, ref su2, "Set or Test: 設定またはテストを選択", true);
				// Links field 3 to the Set/Test choice in field 2: "Set:" pairs with vis:on/ and
				// "Test:" with vis:off/.
				f.add_onChageAction(2, "^s:", "Set:",  3, "vis:on/");
				f.add_onChageAction(2, "^s:", "Test:", 3, "vis:off/");

			
				// 3.
				str = "None (全て鳴らす)";
				// Adds the stored night-mode list first, then each preset only if it is not
				// already there, ignoring case. For example, a stored "0,1,2,3,4,5" gives that
				// value, None, "22,23,0,1,2,3,4,5,6" and "1,2,3,4".
				str1 = this._f1.Config.getValue_igC("RenvoTix.wav.clock.exceptions", str);
				su3.add(str1);
				if(! su3.Contains_igC(str)){	su3.add(str);}
				str = "22,23,0,1,2,3,4,5,6";
				if(! su3.Contains_igC(str)){su3.add(str);}
				str = "0,1,2,3,4,5";
				if(! su3.Contains_igC(str)){su3.add(str);}
				str = "1,2,3,4";
				if(! su3.Contains_igC(str)){su3.add(str);}
				f.set_selectList(3, ref su3, "Night Mode: 夜間停止する時刻 (半角カンマ区切り)", false);
				// IME is turned off because the field takes digits and commas.
				f.set_ImeMode(3, System.Windows.Forms.ImeMode.Off);

			
				f.Obligatory = 3;

				// イベント処理メソッドを指定
				KjInputForm.InputEndEventHandler closeev =
					new KjInputForm.InputEndEventHandler(this.clockChimeSettings_Ev);
				f.addEv_OnInputEnd(closeev);
				f.HelpPage = this._f1.HelpDir + @"\clockChimeSettings.html";

				f.ShowDialog(_f1);
			}
			catch(Exception e)
			{
				this.eLog("[show_setHourlyClockChimeDialog]" + e.ToString());
			}
		}


		/// <summary>
		/// ★★ 時報の設定をするためのダイアログ を 閉じたときの処理 ★★。
		/// </summary>
		/// <param name="s"></param>
		/// <param name="ev"></param>
		private void clockChimeSettings_Ev(object s, KjFormClassNs.InputEndEventArgs ev)
		{
			// The same key is used for the chime file, and with ".exceptions" added for the
			// night-mode hours.
			string configGroup = "RenvoTix.wav.clock";

			if(ev.result == false) return;

			
			// 試験的に鳴らす場合
			if(ev.Select2.StartsWith("Test:"))
			{
				if(ev.Select1.StartsWith("No ", StringComparison.OrdinalIgnoreCase)) return;
				if(! TorveNix.KjFile.Exists(ev.Select1, true)) return;
				
				this._f1.Colors.playWave(ev.Select1, false);

				return;
			}

			// 1.
			// 深夜に鳴らさない時刻の指定
			this._f1.ConfigEditor.replaceOneLine(configGroup + ".exceptions", ev.Select3, true);
			
			// 1.
			// チャイム (時報のファイル名の登録。「No」ではじまる文字列の場合、 stop)
			// ファイルでない場合、 stop
			if(ev.Select1.StartsWith("No ", StringComparison.OrdinalIgnoreCase))
			{
				this._f1.ConfigEditor.replaceOneLine(configGroup, "stop", true);
				return;
			}

			if(! TorveNix.KjFile.Exists(ev.Select1, true))
			{
				this._f1.ConfigEditor.replaceOneLine(configGroup, "stop", true);
				return;
			}

			// Controllerに入力
			this._f1.ConfigEditor.replaceOneLine(configGroup, ev.Select1, true);
			
		}







		/// <summary>
		/// ボリューム調整 マスターチャンネルの設定ダイアログ
		/// </summary>
		public void show_masterVolumeControlDialog()
		{
			const string ndbg = "[show_masterVolumeControlDialog]";

			try{
				// 入力フォームを宣言。
				KjFormClassNs.KjInputForm f = new KjFormClassNs.KjInputForm(_f1.Left+10, this._f1.Top+10,
					"全体の出力を調整","Volume Control: Master",this._f1.Colors);

				int mvol_val, mute_id;
				// A failure comes back as a string starting with "NG:"; the error is logged and no
				// dialog is shown.
				string v = KjSoundNs.KjSound.getMasterVolume(out mvol_val, out mute_id);
				if(v.StartsWith("NG:"))
				{
					this.eLog(ndbg + v);
					return;
				}

				// ダイアログが表示されている間の設定値の処理
				f.UserInt0 = mvol_val;
				f.UserInt1 = mute_id;

				
				// 入力を終了したときのイベント 設定（何を入れてもしなくても、リセットされるようにすること。）
				KjFormClassNs.KjInputForm.InputEndEventHandler closeev =
					new KjInputForm.InputEndEventHandler( this.masterVolumeControlDialogEv );
				f.addEv_OnInputEnd(closeev);


				// トラックバーの設定
				KjFormClassNs.KjInputForm.DLG_trackBarChanged tbevent = new KjInputForm.DLG_trackBarChanged(this.dlg_changeMasterVloume);
				// The trackbar runs 0 to 100 while the master value is divided by 10. For example,
				// 555 shows as 55, and moving the bar writes back 550.
				f.useTrackBar(
					0,							//	min
					100,						//	max
					1,							//	tik
					"Wave Volume (全体の音声出力に影響します)",
					mvol_val / 10, // value
					tbevent);  // call back


				// チェックボックスの設定
				KjFormClassNs.KjInputForm.DLG_checkBoxChanged cbevent = new KjInputForm.DLG_checkBoxChanged(this.dlg_changeMuteState);

				// A mute_id other than 0 or 1 adds no checkbox.
				if(mute_id == 0){
					f.set_checkBox1(
						"Mute: ミュート",
						false,	//	Checked
						0,
						cbevent);  // call back
				}else if(mute_id == 1){
					f.set_checkBox1(
						"Mute: ミュート",
						true,	//	Checked
						0,
						cbevent);  // call back
				}

				
				f.ShowDialog(_f1);
			}
			catch(Exception e)
			{
				this.eLog(ndbg + e.ToString());
			}
		}


		/// <summary>
		/// ボリューム調整ダイアログ内の、ミュートチェックボックスを変更するときの処理
		/// </summary>
		private bool dlg_changeMuteState(object cbox)
		{
			try{
				CheckBox chb = (cbox as CheckBox);
				// A hidden checkbox reports success without changing anything.
				if(! chb.Visible) return true;

				int mute_id = -1;
				if(chb.Checked) { mute_id = 1; }else{ mute_id = 0; }


				// Passes -1 for volume, as the trackbar callback passes -1 for mute, so each
				// callback sets only its own value.
				string v = KjSoundNs.KjSound.setMasterVolume(-1, mute_id);

				
				if(v.StartsWith("NG:"))
				{
					this.eLog("[dlg_changeMuteState]" + v);
					// Returns false on an "NG:" reply or on any exception, including a null cast
					// result.
					return false;
				}
			}
			catch{return false;}

			return true;
		}


		/// <summary>
		/// ボリューム調整ダイアログ内の、トラックバーを変更するときの処理
		/// </summary>
		private bool dlg_changeMasterVloume(object tbar)
		{
			try{
				TrackBar tb = (tbar as TrackBar);


				// ★★ Volumeを変更する

				// ⇒ 10で割っていない値に10を掛ける。
				string v = KjSoundNs.KjSound.setMasterVolume(tb.Value * 10, -1);

				if(v.StartsWith("NG:"))
				{
					this.eLog("[dlg_changeMasterVloume]" + v);
					return false;
				}
			}
			catch{return false;}

			return true;
		}

		
		
		/// <summary>
		/// ★★ ボリューム調整 マスターチャンネル というダイアログの終了イベント ★★
		/// </summary>
		/// <param name="s"></param>
		/// <param name="ev"></param>
		private void masterVolumeControlDialogEv(object s, KjFormClassNs.InputEndEventArgs ev)
		{
			const string ndbg = "[masterVolumeControlDialogEv]";

			try
			{
				// 設定を元に戻す
				if(ev.result == false)
				{
					// 1. ミュートの状態の復元。
					int mute_id = -1;
					// Any UserInt1 other than 0 or 1 leaves mute_id at -1. When result is true,
					// the live changes are simply kept.
					if(ev.UserInt1 == 1)		{ mute_id = 1;} 
					else if(ev.UserInt1 == 0)	{ mute_id = 0;}

					// Restores the exact saved volume, not the rounded trackbar value.
					string v = KjSoundNs.KjSound.setMasterVolume(ev.UserInt0, mute_id);
					if(v.StartsWith("NG:"))
					{
						this.eLog(ndbg + v);
					}

					return;
				}
			}
			catch(Exception e)
			{
				this.eLog(ndbg + e.ToString());
			}
		}






		
		/// <summary>
		/// ボリューム調整 waveの設定ダイアログ
		/// </summary>
		public void show_waveVolumeControlDialog()
		{
			try{
				// 入力フォームを宣言。
				KjFormClassNs.KjInputForm f = new KjFormClassNs.KjInputForm(
					_f1.Left+10, this._f1.Top+10,
					"Waveの出力を調整", "Volume Control: Wave", this._f1.Colors);


				// ダイアログが表示されている間の設定値の処理
				uint old = 0;
				KjSoundNs.KjSound.waveOutGetVolume(System.IntPtr.Zero, out old);
				// Keeps only the low 16 bits, which hold the left channel in the waveOut volume
				// format.
				old &= 0x0000FFFF;
				f.UserInt0 = Convert.ToInt32(old);

				// Scales 0..65535 to 0..100 with integer division, so 32768 gives 3276800/65535 =
				// 50.
				int min_pos_x = Convert.ToInt32((100 * old) / 65535 );



				// 入力を終了したときのイベント 設定（何を入れてもしなくても、リセットされるようにすること。）
				KjFormClassNs.KjInputForm.InputEndEventHandler closeev =
					new KjInputForm.InputEndEventHandler( this.waveVolumeControlDialogEv );
				f.addEv_OnInputEnd(closeev);


				// トラックバー
				KjFormClassNs.KjInputForm.DLG_trackBarChanged tbevent = new KjInputForm.DLG_trackBarChanged(this.dlg_waveVolumeControlDialog);
				f.useTrackBar(
					0,							//	min
					100,						//	max
					1,							//	tik
					"Wave Volume (全体のwave出力に影響します)",
					min_pos_x,	//	trackBarPosX, 
					tbevent);  // call back



				
				f.ShowDialog(_f1);
			}
			catch(Exception e)
			{
				this.eLog("[show_waveVolumeControlDialog]" + e.ToString());
			}
		}


		/// <summary>
		/// ボリューム調整ダイアログ内の、トラックバーを変更するときの処理
		/// </summary>
		private bool dlg_waveVolumeControlDialog(object tbar)
		{
			try{
				TrackBar tb = (tbar as TrackBar);


				// ★★ Volumeを変更する

				// 1. すべてのミキサーの変更
				uint vol = 
					Convert.ToUInt32(((uint)tb.Value * 65535) / 100);

				// Copies the value into both halves so both channels get the same level; 32767
				// (0x7FFF) becomes 0x7FFF7FFF.
				uint num = vol & 0x0000FFFF;
				num |= (vol << 16);

				// The return value of waveOutSetVolume is ignored, so only an exception makes this
				// callback return false.
				KjSoundNs.KjSound.waveOutSetVolume(System.IntPtr.Zero, num);
			}
			catch{return false;}

			return true;
		}

		


		/// <summary>
		/// ★★ ボリューム調整 waveの設定ダイアログ というダイアログの終了イベント ★★
		/// </summary>
		/// <param name="s"></param>
		/// <param name="ev"></param>
		private void waveVolumeControlDialogEv(object s, KjFormClassNs.InputEndEventArgs ev)
		{
			try
			{
				// 設定を元に戻す
				if(ev.result == false)
				{
					// UserInt0 holds the left level only, so the restore sets both channels to it
					// even if they differed at the start.
					int defaultvol = ev.UserInt0;

					// ★★ Volumeを変更する

					// 1. すべてのミキサーの変更
					uint num = ((uint)defaultvol & 0x0000FFFF)
						| ((uint)defaultvol << 16);

					KjSoundNs.KjSound.waveOutSetVolume(System.IntPtr.Zero, num);

					return;
				}
			}
			catch(Exception e)
			{
				this.eLog("[waveVolumeControlDialogEv]" + e.ToString());
			}
		}

		#region auto play

		/// <summary>
		/// 自動再生 の メニューの設定をして、機能するかを切り替える。
		/// </summary>
		public void set_autoplaySettings(MenuItem menuItem)
		{
			// Flips the menu check; a checked item means Colors.Mute is on, and the registry flag
			// "setting.autoSound.stop" is kept equal to Mute.
			if(menuItem.Checked == true)
			{
				menuItem.Checked = false;
				this._f1.Colors.Mute = false;
				this._f1.Reg.setBool("setting.autoSound.stop", false);
			}
			else
			{
				menuItem.Checked = true;
				this._f1.Colors.Mute = true;
				this._f1.Reg.setBool("setting.autoSound.stop", true);

			}
		}

		#endregion
	}
}
