/*
 * Shows an input form of up to three fields from a macro command and lets the macro wait for its
 * outcome. comm_inputForm parses the arguments and packs them into a 40-slot object array. It
 * registers a wait slot keyed by waitId with "IVK:" and posts dlg_inputForm to the main form with
 * BeginInvoke. dlg_inputForm builds and shows a KjInputForm, and when input ends inputForm_Ev
 * passes "OK:" or "CCL:" for the key. comm_inputFormWait polls the slot until a final prefix, a
 * timeout or a cancellation, writes the outcome to a result variable and, on OK, loads
 * "name:value" lines from outfile into macro variables. The slot tables _inpWaitId, _inpWaitTicks
 * and _inpWaitRslt are read and written here only under _inpWaitLocker, and Wait must use the same
 * waitId as InputForm.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using TorveNix;
using PellaLin;
using KjFormClassNs;



namespace RenvoTix
{
    partial class Downloader
    {

        /// <summary>
        /// ダイアログの入力完了結果の待機の起点設定。
        /// </summary>
        /// <param name="waitId">待ちあわせ用のID</param>
        /// <returns>放り込んだインデクス。(waitIdは存在する限りユニーク)</returns>
        int inpWaitSetStart(string waitId)
        {
            // Both branches stamp the current time and reset the result to "IVK:". A waitId used
            // again reuses its slot and loses any old outcome, and the waiter keeps polling until
            // a prefix other than "IVK:" appears.
            int ret;
            // Lookup and add share one lock, so two threads registering the same waitId cannot
            // create two slots.
            lock(_inpWaitLocker){
                int ix = _inpWaitId.getIndex(waitId);
                if (ix == _inpWaitId.NullIndex){
                    // add returns the new index, and the ticks and result tables are written at
                    // that same index, which keeps the three tables aligned by index.
                    ix = _inpWaitId.add(waitId); //追加する
                    _inpWaitTicks.putTimeNow_nM(ix);
                    _inpWaitRslt.putNS(ix, "IVK:");
                    ret = ix;
                }else{  //あ右場合は、時刻と結果だけクリアする
                    _inpWaitTicks.putTimeNow_nM(ix);
                    // The slot already exists, so its result entry is overwritten instead of being
                    // added again.
                    _inpWaitRslt.replaceOne(ix, "IVK:");
                    ret = ix;
                }
            }
            return ret;
        }

        /// <summary>
        /// waitIdのインデクスを取る。
        /// </summary>
        /// <returns>waitIdのインデクス</returns>
        int inpWaitIndex(string waitId)
        {
            int ret;
            lock (_inpWaitLocker) {
                // Gives _inpWaitId.NullIndex when the id is not registered; comm_inputFormWait
                // checks for that value.
                ret = _inpWaitId.getIndex(waitId);
            }
            return ret;
        }

        /// <summary>
        /// 結果取得(中で排他処理)。
        /// </summary>
        /// <returns>結果</returns>
        string inpWaitResult(int index)
        {
            string ret;
            lock (_inpWaitLocker) {
                // The index must come from inpWaitIndex or inpWaitSetStart. The lock keeps this
                // read consistent with writes made from the form thread.
                ret = _inpWaitRslt[index];
            }
            return ret;
        }

        /// <summary>
        ///    Ex:UI.InputForm(
        ///	        waitId: <変数名~>,
        ///	        outfile: <変数名~>,
        ///	        message: <変数名|文字列>,
        ///	        helpPage: <変数名|文字列>,
        ///	        title: <変数名|文字列>,
        ///	        inp1: left_label=<文字列>,
        ///	        inp1.value: <変数名|文字列>,
        ///	        inp1.type:<タイプ(o)>,
        ///	        picture.message: <変数名|文字列>,
        ///	        form.width:  <変数名~>,
        ///	        form.height: <変数名~>,
        ///	        cBox: <変数名~|文字列>, 
        ///	        result.prefix: <変数名|文字列>,
        ///	        onChange.prefix: <変数名|文字列>,
        ///         Checker.prefix: <変数名|文字列>,
        ///	        outfile: <変数名~>,
        ///	        cBox.relation: <変数名~>,
        ///	        waitSec: <変数名~>,
        ///	        cBox.value: <変数名~>
        ///     )
        /// </summary>
        /// <param name="mother"></param>
        /// <param name="comm"></param>
        /// <returns></returns>
        int comm_inputForm(KjMacro mother, KjString comm)
        {
            // The log prefix carries the macro's ExecId so lines from concurrent macros can be
            // told apart.
            string rPfx = "[comm_inputForm][Id=" + mother.ExecId + "]";
            string myStatus;
            // rslt doubles as the wait key. It stays "*" when no waitId is given, so forms opened
            // without a waitId share one slot.
            string rslt = "*";

            try {
                myStatus = rPfx + KjString.str_Enter;
                log(myStatus);
                TorveNix.TripleStr inp = null;

                // Arguments are parsed only when comm is non-null and useLatter(':') succeeds;
                // otherwise inp stays null and the command fails.
                if (comm != null && comm.useLatter(':')) {
                    inp = comm.get_elementValue_bsEsc();
                }
                // Malformed arguments jump to toErr and return 2 before any wait slot is
                // registered.
                if (inp == null) {
                    myStatus = rPfx + " ? " + comm.String;
                    eLog(myStatus); goto toErr;
                }

                string argV;
                //引数の取得

                argV = null;
                // waitId is read first because every later outcome, including cancellation and
                // exceptions, is reported under this key.
                mother.getStringValue(inp.get2ndString_igC("waitId"), ref argV);
                if (KjString.notNOZLS(argV)) {
                    rslt = argV;  //指定があればそれを渡す。
                }

                // A missing id-table entry for this ExecId means the macro was cancelled. "CCL:"
                // is passed for the key and 3 is returned without opening a form.
                if (read_IdTable(mother.ExecId) == null) {
                    eLog(rPfx + " Canceled. ExecId=" + mother.ExecId);
                    inpWaitSetResult(rslt, "CCL:");
                    return 3;
                }

                string outfile;
                argV = inp.get2ndString_igC("outfile");
                outfile = null;
                // An optional argument that cannot be read is only logged, and processing
                // continues.
                if (!mother.getStringValue(argV, ref outfile)) {
                    myStatus = rPfx + " outfile ? " + comm.String;
                    eLog(myStatus);
                } //false でも気にせず
                string picture;
                argV = inp.get2ndString_igC("picture");
                picture = null;
                if (!mother.getStringValue(argV, ref picture)) {
                    myStatus = rPfx + " picture ? " + comm.String;
                    eLog(myStatus);
                } //false でも気にせず
                string pMsg;
                argV = inp.get2ndString_igC("picture.message");
                pMsg = null;
                if (!mother.getStringValue(argV, ref pMsg)) {
                    myStatus = rPfx + " picture ? " + comm.String;
                    eLog(myStatus);
                } //false でも気にせず
                string message;
                argV = inp.get2ndString_igC("message");
                message = null;
                if (!mother.getStringValue(argV, ref message)) {
                    myStatus = rPfx + " msg ? " + comm.String;
                    eLog(myStatus);
                } //false でも気にせず

                string title;
                argV = inp.get2ndString_igC("title");
                title = null;
                if (!mother.getStringValue(argV, ref title)) title = null; //false でも気にせず
                // An empty or missing title falls back to "Input Form".
                if (KjString.isNOZLS(title)) title = "Input Form";

                string inp1;
                argV = inp.get2ndString_igC("inp1");
                inp1 = null;
                mother.getStringValue(argV, ref inp1); //falseでも気にしない
                string inp1val;
                argV = inp.get2ndString_igC("inp1.value");
                inp1val = null;
                mother.getStringValue(argV, ref inp1val);//falseでも気にしない
                //
                string inp2;
                argV = inp.get2ndString_igC("inp2");
                inp2 = null;
                mother.getStringValue(argV, ref inp2);//falseでも気にしない
                string inp2val;
                argV = inp.get2ndString_igC("inp2.value");
                inp2val = null;
                mother.getStringValue(argV, ref inp2val);//falseでも気にしない
                //
                string inp3;
                argV = inp.get2ndString_igC("inp3");
                inp3 = null;
                mother.getStringValue(argV, ref inp3); //falseでも気にしない
                string inp3val;
                argV = inp.get2ndString_igC("inp3.value");
                inp3val = null;
                mother.getStringValue(argV, ref inp3val);//falseでも気にしない
                //
                string helpPage;
                argV = inp.get2ndString_igC("helpPage");
                helpPage = null;
                mother.getStringValue(argV, ref helpPage);//falseでも気にしない

                string inp1type; argV = inp.get2ndString_igC("inp1.type");
                inp1type = null;//デフォルト
                mother.getStringValue(argV, ref inp1type); //falseでも気にしない
                string inp2type;
                argV = inp.get2ndString_igC("inp2.type");
                inp2type = null;
                mother.getStringValue(argV, ref inp2type);//falseでも気にしない
                string inp3type;
                argV = inp.get2ndString_igC("inp3.type");
                inp3type = null;                //デフォルト
                mother.getStringValue(argV, ref inp3type);//falseでも気にしない

                string cBox;
                argV = inp.get2ndString_igC("cBox");
                cBox = null;
                // The cBox text, its initial state from cBox.value and the relation number
                // (default 0) are passed unchanged to set_checkBox1 by the form side.
                mother.getStringValue(argV, ref cBox);
                bool cBoxVal = mother.readAsBool(inp, "cBox.value");
                long cBoxRelVal = 0;
                argV = inp.get2ndString_igC("cBox.relation");
                mother.getLongValue(argV, ref cBoxRelVal);

                string resultPrefix = null;
                argV = inp.get2ndString_igC("result.prefix");
                mother.getStringValue(argV, ref resultPrefix);
                // A dot is appended so the prefix can be joined with names: "r" becomes "r.". An
                // empty prefix is left as it is.
                if (KjString.notNOZLS(resultPrefix)) resultPrefix += ".";//falseでも気にしない

                KjMacro.varType vtNone;
                KjMacro.varKind vkNone;
                // Each prefix comes with its variable type and kind. dlg_inputForm uses the
                // onChange and Checker rules only when the kind is StrHash.
                object onChangePfx = mother.get_varPrefix_and_targetType(inp, "onChange.prefix", out vtNone, out vkNone);

                KjMacro.varType vtChecker;
                KjMacro.varKind vkChecker;
                object checkerPfx = mother.get_varPrefix_and_targetType(inp, "Checker.prefix", out vtChecker, out vkChecker);
                long tmpWaitSec = 0;
                argV = inp.get2ndString_igC("waitSec");
                mother.getLongValue(argV, ref tmpWaitSec);
                // The long is cast to int and then masked to its low 20 bits. For example,
                // 2,000,000 (0x1E8480) becomes 951424 (0xE8480).
                int wSec = (int)tmpWaitSec;
                wSec &= 0x000fffff;  //1048575sec以下に制限
                // Window flags are packed whatever the wait time, since the form reads them apart
                // from the seconds. The seconds must be masked
                // before the flags are ORed in, or a large waitSec would spill into the flag bits.
                {//boolの前でやらないと死ぬので注意してね
                    // The flags occupy bits 23 to 20 above the seconds. waitSec 30 with dialog and
                    // topmost packs to 0xC0001E, which dlg_inputForm splits again.
                    if (mother.isFlagged(inp, "dialog")) wSec |= 0x00800000;
                    if (mother.isFlagged(inp, "topmost")) wSec |= 0x00400000;
                    if (mother.isFlagged(inp, "toplevel")) wSec |= 0x00200000;
                    if (mother.isFlagged(inp, "alone")) wSec |= 0x00100000;
                }
                tmpWaitSec = 0;
                argV = inp.get2ndString_igC("form.width");
                mother.getLongValue(argV, ref tmpWaitSec);
                // Width goes to the upper 16 bits and height to the lower 16, so 800 by 600 packs
                // to 0x03200258. Larger values keep only their low 16 bits, and 0 passes through
                // when not given.
                uint wPack = (uint)(tmpWaitSec & 0x0000ffff);
                wPack <<= 16;
                tmpWaitSec = 0;
                argV = inp.get2ndString_igC("form.height");
                mother.getLongValue(argV, ref tmpWaitSec);
                wPack |= (uint)(tmpWaitSec & 0x0000ffff);

                //asciiMode
                string[] mode_ascii = new string[4];
                // Indices 1 to 3 match inp1 to inp3 and slot 0 is never filled, so field numbers
                // index the arrays directly.
                for (int i = 1; i <= 3; ++i) {
                    string pfx = "inp" + i;
                    // A flagged field gets its asciimode.ex text, or "" when that text is empty.
                    // Unflagged fields stay null, so null and "" are distinct values here.
                    if (mother.isFlagged(inp, pfx + ".asciiMode")) {
                        argV = mother.getStrValue(inp, pfx + ".asciimode.ex");
                        if (KjString.isNOZLS(argV)) mode_ascii[i] = "";
                        else mode_ascii[i] = argV;
                    }
                }

                //trim
                string[] mode_trim = new string[4];
                for (int i = 1; i <= 3; ++i) {
                    string pfx = "inp" + i;
                    // Trim characters are stored only when non-empty; otherwise the slot stays
                    // null.
                    argV = mother.getStrValue(inp, pfx + ".Trim");
                    if (KjString.notNOZLS(argV)) {
                        mode_trim[i] = argV;
                    }
                }

                //文字列の長さ制限
                int[] str_len = new int[4];
                for (int i = 1; i <= 3; ++i) {
                    string pfx = "inp" + i;
                    // Each field's length limit comes from inpN.Length, with 2048 passed as the
                    // default.
                    long ltmp = mother.getLongValue(inp, pfx + ".Length", 2048);
                    str_len[i] = (int)ltmp;
                }

                // The slot order is a contract with dlg_inputForm, which reads these indices by
                // number and unboxes them. Slot 19 must be a long, 23 an int, 24 a uint and 18 a
                // bool, so adding or moving an entry means changing both methods.
                object[] argVs = new object[] {
                    rslt, //0
                    outfile,
                    inp1, inp2, inp3,
                    picture,
                    message, //6
                    helpPage,
                    title,
                    inp1val, inp2val, //10
                    inp3val,
                    pMsg,
                    inp1type, inp2type, inp3type,
                    mother, //16
                    cBox,
                    cBoxVal,
                    cBoxRelVal,
                    resultPrefix, //20
                    null, // List<string[]>          selList1,
                    null, // List<string[]>          selList2,
                    wSec,
                    wPack,
                    mode_ascii[1], //25
                    mode_ascii[2],
                    mode_ascii[3],
                    mode_trim[1],
                    mode_trim[2],
                    mode_trim[3], //30
                    str_len[1],
                    str_len[2],
                    str_len[3],
                    onChangePfx, //34
                    vtNone,
                    vkNone, //36
                    checkerPfx,
                    vtChecker,
                    vkChecker
                };//要素数 40

                //メインForm(GT)ではなく一時BGWで実行。
                DLG_p1 cbEx = new DLG_p1(dlg_inputForm);
                // The slot is registered before the form is posted. This means the end event and a
                // following Wait find the key already present.
                int waitIndex = inpWaitSetStart(rslt);
                // BeginInvoke queues dlg_inputForm on the main form's thread and returns at once,
                // so this command ends without waiting for input. argVs is wrapped in another
                // object[] because BeginInvoke spreads that array over the delegate's parameters.
                _form.BeginInvoke(cbEx, new object[] { argVs });

                log(rPfx + " ivkIdx=" + waitIndex + ", waitId=" + rslt + ", title=" + title);


                //この段階で制御を返せば、Ex:InputForm.Wait で制御を受けることが出来る。
                //片方が終わるまで終わらないので、結局連結する必要はあるが
                log(rPfx + KjString.str_End);
            } catch (Exception e) {
                myStatus = rPfx + e.ToString();
                eLog(myStatus);
                // An exception is reported under the wait key with the NG prefix so a waiting Wait
                // command can stop polling. The method still returns 0.
                inpWaitSetResult(rslt, KjString.NG_PREFIX + myStatus);
            }
            return 0;

        // Return codes are 0 after posting the form or after an exception, 2 for unparsable
        // arguments and 3 for a cancelled macro.
        toErr:
            return 2;
        }


        /// <summary>
        /// Runs on the main form's thread through BeginInvoke. It unpacks the array from
        /// comm_inputForm, configures a KjInputForm and shows it, and any exception becomes an NG
        /// result under the wait key.
        /// </summary>
        private void dlg_inputForm(object objx)
        {
            // rslt starts as "*" so that an exception raised before slot 0 is read still reports
            // under the default key.
            string rslt = "*";
            string rPfx = "[dlg_inputForm]";
            string message;
            try {
                object[] argVs = objx as object[];
                rslt = argVs[0] as string;
                string outfile = argVs[1] as string;
                string[] inp = new string[4];
                inp[1] = argVs[2] as string;
                inp[2] = argVs[3] as string;
                inp[3] = argVs[4] as string;
                string picture = argVs[5] as string;
                string pMsg = argVs[12] as string;
                message = argVs[6] as string;
                string helpPage = argVs[7] as string;
                string title = argVs[8] as string;
                string[] defaultVal = new string[4];
                defaultVal[1] = argVs[9] as string;
                defaultVal[2] = argVs[10] as string;
                defaultVal[3] = argVs[11] as string;
                string cBox = argVs[17] as string;
                string[] inpType = new string[4];
                inpType[1] = argVs[13] as string;
                inpType[2] = argVs[14] as string;
                inpType[3] = argVs[15] as string;
                KjMacro mother = argVs[16] as KjMacro;
                bool cBoxVal = (bool)argVs[18];
                long cBoxRelVal = (long)argVs[19];
                string resultPrefix = argVs[20] as string;
                bool topMost = false;
                bool topLevel = false;
                bool alone = false;
                bool dialog = false;
                // This reverses the packing in comm_inputForm: bits 23 to 20 are dialog, topmost,
                // toplevel and alone, and the low 20 bits are the seconds. 0xC0001E gives dialog,
                // topmost and 30 seconds.
                int wSec = (int)argVs[23];
                if ((wSec & 0x00800000) == 0x00800000) dialog = true;
                if ((wSec & 0x00400000) == 0x00400000) topMost = true;
                if ((wSec & 0x00200000) == 0x00200000) topLevel = true;
                if ((wSec & 0x00100000) == 0x00100000) alone = true;
                wSec &= 0x000fffff;

                // The upper 16 bits are the width and the lower 16 the height; afterwards wdh
                // holds the width and wPack the height.
                uint wPack = (uint)argVs[24];
                uint wdh = wPack;
                wdh >>= 16;
                wPack &= 0x0000ffff;

                string[] mode_ascii = new string[4];
                mode_ascii[1] = argVs[25] as string;
                mode_ascii[2] = argVs[26] as string;
                mode_ascii[3] = argVs[27] as string;
                string[] mode_trim = new string[4];
                mode_trim[1] = argVs[28] as string;
                mode_trim[2] = argVs[29] as string;
                mode_trim[3] = argVs[30] as string;

                int[] str_len = new int[4];
                str_len[1] =(int) argVs[31];
                str_len[2] =(int) argVs[32];
                str_len[3] =(int) argVs[33];

                string onChangePrefix = argVs[34] as string;
                KjMacro.varType onChangeVarType = (KjMacro.varType)argVs[35];
                KjMacro.varKind onChangeVarKind = (KjMacro.varKind)argVs[36];
                string checkerPrefix = argVs[37] as string;
                KjMacro.varType checkerVarType = (KjMacro.varType)argVs[38];
                KjMacro.varKind checkerVarKind = (KjMacro.varKind)argVs[39];

                // The form is placed 10 pixels left of and above the main form's top-left corner.
                KjInputForm inFrm = new KjInputForm(_form.Left - 10, _form.Top - 10, message, title, _env);

                //強制化
                int oBgl = 0;
                int i;
                // A field with a null or empty label is skipped completely, so it gets no select
                // list, type handling or filters.
                for (i = 1; i <= 3; ++i) {
                    if (String.IsNullOrEmpty(inp[i])) continue;
                    // A leading '!' marks the field obligatory. The '!' is removed and bit 1, 2 or
                    // 4 is set for field 1, 2 or 3, so "!Name" in inp2 gives label "Name" and mask
                    // 0x0002.
                    if (inp[i][0] == '!') {
                        inp[i] = inp[i].Substring(1);
                        if (i == 1) oBgl |= 0x0001;
                        else if (i == 2) oBgl |= 0x0002;
                        else if (i == 3) oBgl |= 0x0004;
                    }

                    //選択コンボボックスのタイプ
                    StringUtil selList = null;
                    KjInputForm.SelectorType selType = 0;
                    // A non-empty default is split on ";;" into a selection list, so "a;;b;;c"
                    // gives three entries. A leading "SO☊" is removed first and selects the wide
                    // popup combo style. With an empty default, a null list and type 0 are passed.
                    if (KjString.notNOZLS(defaultVal[i])) {
                        if (defaultVal[i].StartsWith("SO☊", StringComparison.Ordinal)) {
                            defaultVal[i] = defaultVal[i].Substring(3);
                            selType = KjInputForm.SelectorType.ComboBoxWidePopup;
                        }
                        selList = new StringUtil(null, 0);
                        selList.split_byString(defaultVal[i], ";;");
                    }
                    inFrm.set_selectList(i, ref selList, inp[i], selType, str_len[i]);

                    //パスワードモード
                    while (KjString.notNOZLS(inpType[i])) {
                        // Password mode ends type handling at once, so that field gets no browse
                        // mode or filters. passwMode holds a single field number, so the last
                        // field asking for it wins.
                        if (inpType[i].StartsWith("Passw", System.StringComparison.OrdinalIgnoreCase)) {
                            inFrm.passwMode = i;
                            break;
                        }
                        char c = ' ';
                        // Prefixes are tested in this order. The '@' forms add a path check, and a
                        // "+empty" suffix on @FileSelect or @Dir also allows an empty value.
                        if (inpType[i].StartsWith("FileSelect", System.StringComparison.OrdinalIgnoreCase)) {
                            c = 'f';
                        } else if (inpType[i].StartsWith("@FileSelect", System.StringComparison.OrdinalIgnoreCase)) {
                            c = 'f';
                            inFrm.P_CheckMode[i] = KjInputForm.CheckFlags.OutPath;
                            if (inpType[i].EndsWith("+empty", System.StringComparison.OrdinalIgnoreCase)) inFrm.P_CheckMode[i] |= KjInputForm.CheckFlags.AllowNull;
                        } else if (inpType[i].StartsWith("Dir", System.StringComparison.OrdinalIgnoreCase)) {
                            c = 'd';
                            inFrm.P_CheckMode[i] = KjInputForm.CheckFlags.OutPath;
                        } else if (inpType[i].StartsWith("@Dir", System.StringComparison.OrdinalIgnoreCase)) {
                            c = 'd';
                            inFrm.P_CheckMode[i] = KjInputForm.CheckFlags.PathExists;
                            if (inpType[i].EndsWith("+empty", System.StringComparison.OrdinalIgnoreCase)) inFrm.P_CheckMode[i] |= KjInputForm.CheckFlags.AllowNull;
                        } else if (inpType[i].StartsWith("@Filename", System.StringComparison.OrdinalIgnoreCase)) {//Ex:InputForm(inp1.type:@Filename,
                            // @Filename sets only the name check, and the browse character stays '
                            // '.
                            inFrm.P_CheckMode[i] = KjInputForm.CheckFlags.Filename;
                        } else if (inpType[i].StartsWith("NUM:", System.StringComparison.OrdinalIgnoreCase)) {
                            // The text after "NUM:" is cut at ';' and split at '～' into low and
                            // high, so "NUM:1～100" sets 1 to 100. A single number gives 0 up to
                            // that number, as "NUM:50" gives 0 to 50, while a negative one such as
                            // "NUM:-5" gives -5 to 0.
                            KjString ks = new KjString(inpType[i].Substring(4));
                            if (ks.Divide(";")) ks.useFormer();
                            if (ks.Divide("～")) {
                                int low = Int32.MinValue;
                                KjString.convToInteger32(ks.DivFormer, ref low);

                                int high = Int32.MaxValue;
                                KjString.convToInteger32(ks.DivLatter, ref high);
                                inFrm.set_intRange(i, low, high);
                            } else {
                                int low = Int32.MaxValue;
                                KjString.convToInteger32(ks.String, ref low);
                                if (low < 0) inFrm.set_intRange(i, low, 0);//まあ使わないだろう
                                else inFrm.set_intRange(i, 0, low);
                            }
                        } else {
                            // Any other type uses its first character, lowercased, as the browse
                            // mode. The loop condition guarantees inpType is non-empty, so s[0]
                            // exists.
                            string s = inpType[i].ToLower();
                            c = s[0];
                        }
                        //他のモードと兼ねて指定できる。尚要素数が0の場合はNULLとしておきます。

                        KjString ks2 = new KjString(inpType[i]);
                        ks2.useFormer('☊');
                        if (!ks2.useLatter(';')) ks2.String = null;
                        inFrm.set_browseMode(i, c, ks2.String);
                        mother.uLog(rPfx + " inp" + i + ".type="+inpType[i]);

                        //フィルタ
                        while ((inpType[i].IndexOf('☊') > 0)) {
                            string[] spl = inpType[i].Split(new char[] { '☊' });
                            if (spl == null) break;
                            if (spl.Length < 2) break;
                            for (int j = 1; j < spl.Length; ++j) { //FileSelect☊DataFile;*.dat☊All;*.*//0は無視して・・・
                                KjString ks = new KjString(spl[j]);
                                if (ks.Divide(";")) inFrm.set_fileFilter(i, ks.DivFormer, ks.DivLatter);//false 放置
                            }
                            break;
                        }
                        // This break leaves the once-only type block for this field.
                        break;
                    }

                } //強制化終了
                //画像
                if (KjFile.Exists(picture)) inFrm.usePictrebox(picture, pMsg);
                //結果の加工
                inFrm.ResultFileMode = outfile;
                if (KjString.notNOZLS(resultPrefix)) inFrm.ResultFileMode_prefix = resultPrefix;
                //キー
                inFrm.UserStr0 = rslt;
                inFrm.UserStr1 = title;//申し訳ない
                //デリゲータ
                KjInputForm.InputEndEventHandler iev = new KjInputForm.InputEndEventHandler(inputForm_Ev);
                // The end-of-input event is routed to inputForm_Ev, which turns the outcome into a
                // result for the wait slot.
                inFrm.addEv_OnInputEnd(iev);
                //HelpPage
                if (KjFile.Exists(ref helpPage)) {
                    inFrm.HelpPage = helpPage;
                }
                //武要素用の設定
                inFrm.Obligatory = oBgl;

                // onChange rules are read from stored variables named prefix.field.n, with n
                // counting from 0 until the first empty value. This happens only for a string-hash
                // prefix, and the outer while runs once.
                while (KjString.notNOZLS(onChangePrefix)) {
                    if (onChangeVarKind != KjMacro.varKind.StrHash) break;
                    for (i = 1; i <= 3; ++i) {
                        for (int j = 0; j < Int32.MaxValue; ++j) { //onChangeは記憶するので(1,1) (1,2) (2,1) (2,2)にしないと送りたいものが送れない場合がある・・・と思う
                            string idx = onChangePrefix + "." + i + "." + j;
                            string vs = mother.getStoredValue_asString(onChangeVarType, idx);
                            if (KjString.isNOZLS(vs)) break;
                            mother.uLog(rPfx + " ac_key=" + idx + ", onChange="+vs);
                            //3つに分割してゆく
                            StringUtil su = new StringUtil(null, 0);
                            // Each rule is split on ";;" into mode, keyword, target field and
                            // action. "m;;k;;2;;a" stored as prefix.1.0 adds a rule on field 1
                            // with target 2. A target missing (-1) or outside 0 to 3 is skipped,
                            // but the scan continues.
                            su.split_byString(vs, ";;");
                            //ここからが一つ目の設定xある、
                            int tg = su.getAsInteger(2, -1);
                            if (tg < 0 || tg > 3) continue; //range以外は無視するみたい

                            mother.uLog(rPfx + " idx="+i+", mode="+su[0]+", keyw="+su[1]+", tg="+tg+", action="+su[3]);
                            inFrm.add_onChageAction(i, su[0], su[1], tg, su[3]);
                        }
                    }
                    break; //1家言
                }

                //Check機能、モード
                {
                    // Checker strings are collected per field from prefix.field.n in the same way.
                    // A field's strings all go into one list, and a field with none is not
                    // assigned.
                    while (KjString.notNOZLS(checkerPrefix)) {
                        if (checkerVarKind != KjMacro.varKind.StrHash) break;
                        for (i = 1; i <= 3; ++i) {
                            StringUtil su = new StringUtil(null, 0);
                            for (int j = 0; j < Int32.MaxValue; ++j) {
                                string idx = checkerPrefix + "." + i + "." + j;
                                string acStr = mother.getStoredValue_asString(checkerVarType, idx);
                                if (KjString.isNOZLS(acStr)) break;
                                mother.uLog(rPfx + " ac_key=" + idx + ", act=" + acStr);
                                su.add(acStr);
                            }
                            if (su.Length > 0) inFrm.P_OkChecker[i] = su;
                        }
                        break; //1回だけな
                    }
                }


                //各フィールドのアスキー文字を入力するモード
                for (i = 1; i <= 3; ++i) {
                    // Null entries are copied too, so a field without these options is handed
                    // null.
                    inFrm.P_AsciiMode[i] = mode_ascii[i];
                    inFrm.P_TrimChars[i] = mode_trim[i];
                }
                //boollに着いて
                if (KjString.notNOZLS(cBox)) {
                    inFrm.set_checkBox1(cBox, cBoxVal, (int)cBoxRelVal, null);
                }
                // Auto-close is set only for 3 seconds or more, converted to milliseconds, so 30
                // becomes 30000. Values from 0 to 2 leave the form open.
                if (wSec >= 3) {//boolの前でやらないと死ぬので注意してね
                    inFrm.set_autoClose(wSec * 1000);
                }
                // These are the unpacked 16-bit width and height; 0 is passed through when they
                // were not given.
                inFrm.FormWidth = (int)wdh;
                inFrm.FormHeight = (int)wPack;
                if (topLevel) inFrm.TopLevel = true;
                if (topMost) inFrm.TopMost = true;
                // ShowDialog blocks this thread until the form closes, while Show returns at once.
                // Without "alone", the main form is passed as the owner.
                if (dialog) {
                    if (alone) inFrm.ShowDialog(); //メインウインドウと独立な処理
                    else inFrm.ShowDialog(_form);
                } else {
                    if (alone) inFrm.Show();
                    else inFrm.Show(_form);
                }


            } catch (Exception e) {
                // The NG result lets comm_inputFormWait stop polling instead of running until its
                // timeout.
                inpWaitSetResult(rslt, KjString.NG_PREFIX + e.ToString());
            }
        }



        /// <summary>
        /// Called when input in the form ends. It converts the outcome into a result prefix under
        /// the key held in UserStr0.
        /// </summary>
        void inputForm_Ev(object s, InputEndEventArgs ev)
        {
            // Any exception in here is caught and discarded, so nothing propagates back into the
            // form's event.
            try {
                // A false result passes "CCL:" for the key.
                if (ev.result == false) {
                    inpWaitSetResult(ev.UserStr0, "CCL:");
                } else {
                    string uKey = ev.UserStr0;
                    int tgIdx = inpWaitIndex(uKey);
                    // Before success is reported, the slot is checked. If it already holds NG: or
                    // CCL:, the macro side has given up, so the key is released and a popup
                    // reports the interruption instead of writing "OK:".
                    string chkRslt = inpWaitResult(tgIdx);
                    if (chkRslt.StartsWith("NG:") || chkRslt.StartsWith("CCL:")) { //キャンセルされてる
                        inpWaitSetResult(uKey, null); //キーを消す
                        PopupMessage p2 = new PopupMessage(_form.Left + 10, _form.Top + 10,
                            "CANCELED: マクロの処理は中断されました。\r\n" + chkRslt, 20, _f1.Colors);
                        p2.TopLevel = true; p2.Show(_form);
                        return;
                    } else {
                        // "OK:" is the prefix that comm_inputFormWait treats as success and that
                        // triggers reading outfile.
                        inpWaitSetResult(ev.UserStr0, "OK:");
                    }
                }
            } catch {  }
        }








        /// <summary>
        ///  Ex:UI.InputForm.Wait(
        ///           waitId :<変数名|文字列>,
        ///           outfile: <変数名|文字列>,
        ///           O:result: <変数名>,
        ///           waitSec: <変数名|文字列>
        ///        )
        /// </summary>
        /// <param name="mother"></param>
        /// <param name="comm"></param>
        /// <returns></returns>
        int comm_inputFormWait(KjMacro mother, KjString comm)
        {
            string rPfx = "[comm_inputFormWait][Id=" + mother.ExecId + "]";
            string argV;
            string rslt = "*";
            try {
                mother.uLog(rPfx + KjString.str_Enter);
                TorveNix.TripleStr inp = null;

                if (comm != null && comm.useLatter(':')) {
                    inp = comm.get_elementValue_bsEsc();
                }
                if (inp == null) {
                    mother.uLogError(rPfx + " ? " + comm.String); return 2;
                }

                //引数の取得

                argV = null;
                // This key must equal the waitId given to InputForm; when both omit it, they meet
                // on "*".
                mother.getStringValue(inp.get2ndString_igC("waitId"), ref argV);
                if (KjString.notNOZLS(argV)) {
                    rslt = argV;  //こちらの指定が優先。
                } //指定が無い場合も己が処理は続行する

                // A key that was never registered, or was already released, returns 2 without
                // waiting.
                int waitIndex = inpWaitIndex(rslt);
                if (waitIndex == _inpWaitId.NullIndex) { //ない予定なのになぜかない
                    mother.uLogError(rPfx + " ? waitId=" + rslt);
                    return 2;
                }


                //core側の制御機能を使えば制御を戻せる(リモートからは無理だが)
                //どちらにせよ一人が住んだら出て行くので・・状態の制御に必要。
                replace_IdTable(mother.ExecId, _mac.MacroFilenameShort + ": Ex:InputForm.Wait", "waitId=" + rslt);

                if (read_IdTable(mother.ExecId) == null) {
                    mother.uLogError(rPfx + " Canceled. ExecId=" + mother.ExecId);
                    inpWaitSetResult(rslt, null);
                    return 3;
                }
                //処理結果がでそうな
                KjMacro.varType vType;
                // The outfile argument chooses the type for loaded values: "outfile" and
                // "str.outfile" use StrHash, while "strl.outfile" uses StrList. "outfile" wins
                // when several are given.
                vType = KjMacro.varType.StrHash; //デフォルトは StrHash
                string outfile;
                argV = inp.get2ndString_igC("outfile");
                if (argV == null) { //outfile
                    argV = inp.get2ndString_igC("strl.outfile");
                    if (argV != null) vType = KjMacro.varType.StrList;
                    else argV = inp.get2ndString_igC("str.outfile");
                }
                outfile = null;
                mother.getStringValue(argV, ref outfile); //falseでも気にしない

                // The default wait is 600 seconds.
                long wSec = 600L;
                argV = inp.get2ndString_igC("waitSec");
                mother.getLongValue(argV, ref wSec);


                //目的の変数
                object resObj = null;
                KjMacro.varType resVarType = KjMacro.varType.Unchecked;
                argV = inp.get2ndString_igC("O:result");
                if (argV != null) {
                    // O:result names the variable that receives the final prefix string; without
                    // it, resObj stays null.
                    resObj = mother.get_varHashkey(argV, out resVarType);
                }

                //リモートYN:キャンセル
                //BGCC: キャンセル
                //上記に準じた処理。エラー。outfileの解析のみ。
                long wTicks = KjTime.Now;//開始時刻を登録
                string retVal = "";
                //カウンタからみて終わってたら終わる。
                while (read_IdTable(mother.ExecId) != null) {
                    System.Threading.Thread.Sleep(200);
                    //タイムアウトは即抜け
                    if (KjTime.getDiff_tik2sec(wTicks) >= wSec) {
                        mother.uLog(rPfx + " timeout, wsec=" + wSec);
                        inpWaitSetResult(rslt, null);
                        retVal = "NG:TIMEOUT:";
                        break;
                    }
                    argV = inpWaitResult(waitIndex);
                    if (argV.StartsWith("OK:")) {//こちらしか残らんわな
                        retVal = argV;
                        break;//外部からも中断した時とどちらかが来るはず
                    }
                    if (argV.StartsWith("NG:")) {//リモート側でFormが終了した場合
                        retVal = argV;
                        break;
                    }
                    if (argV.StartsWith("CCL:")) {//BGCC: キャンセル
                        retVal = argV;
                        break;
                    }
                    if (argV.StartsWith("YES:")) {//リモートから YES ←これはだめや・・・
                        retVal = argV;
                        break;
                    }
                    if (argV.StartsWith("NO:")) {//リモートから NO ←これはだめや・・・
                        retVal = argV;
                        break;
                    }
                } //while
                // The slot is released however the loop ended, so another Wait on this id needs a
                // new InputForm first.
                inpWaitSetResult(rslt, null);// : 利用終了

                //いづれにしても任意の変数に書き込む。
                mother.setValue_fromString(retVal, resObj, resVarType);


                // This while serves as a breakable block: the file is loaded only on "OK:" with a
                // non-empty outfile.
                while (retVal.StartsWith("OK:")) {//正常な場合はデータを書き込む
                    if (KjString.isNOZLS(outfile)) break;
                    // A missing file gets one more 200 ms to appear before it is reported as not
                    // found.
                    if (!KjFile.Exists(outfile)) {
                      Thread.Sleep(200);
                    }
                    if (!KjFile.Exists(outfile)) {
                        mother.uLogError(rPfx + " FileNotFound, " + outfile);
                        break;
                    }
                    KjLog log = new KjLog(outfile, false);
                    StringUtil su = log.readFile_flags(KjLog.rMode.KeepCRLF);
                    if (su == null) {
                        mother.uLogError(rPfx + " FileReadError, " + outfile);
                        break;
                    }//

                    // Each line is split at ':' into name and value. The name is trimmed of
                    // KjString.SpChars, and a line with an empty name is skipped. "inp1: abc"
                    // stores the trimmed value under inp1 with the type chosen above.
                    while ((argV = su.getTop()) != null) {
                        KjString ks = new KjString(argV);
                        while (ks.Divide(":", null)) {//自動unichar置換
                            argV = ks.DivFormer;
                            if (argV == null) break;
                            argV = argV.Trim(KjString.SpChars);
                            if (KjString.isNOZLS(argV)) break;
                            ks.useLatter();
                            ks.Trim("");
                            mother.setValue_fromString(ks.String, argV, vType); //とりあえず空でも一応登録、二重書きまるいかも
                            break;
                        }
                    }//while(行ごと)
                    break;
                }//ok/none は発生していたなら地体が通常ではない
                mother.uLog(rPfx + KjString.str_End);
            } catch (Exception e) {
                argV = rPfx + e.ToString();
                mother.uLogError(argV);
                inpWaitSetResult(rslt, null);//とりあえずキーは消しとくか
            }
            // Returns 0 after a timeout, a cancellation during the wait or an exception as well;
            // the outcome reaches the macro through the O:result variable.
            return 0;
        }



    } //partial
} //namespace
