using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using KjFormClassNs;
using KjFormMultiSelectNs;
using TorveNix;
using Xunit;

namespace Suite.Tests.Forms
{
    /// <summary>Each dialog as its callers build it, filled by code, OK/Cancel pressed (run under Xvfb).</summary>
    public class DialogTests
    {
        internal static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
        internal static void Pump()
        {
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }
        static StringUtil List(params string[] items)
        {
            StringUtil su = new StringUtil(null, 0);
            foreach (string s in items) su.put(s);
            return su;
        }
        static KjInputForm NewInputForm(InputEndEventArgs[] got)
        {
            KjInputForm f = new KjInputForm(10, 10, "guide", "caption", new ColorPack("white", null));
            StringUtil su1 = List("", "Input here");
            f.set_selectList(KjInputForm.ob_select1, ref su1, "Name", false);
            StringUtil su2 = List("Add: add it", "Remove: remove it");
            f.set_selectList(KjInputForm.ob_select2, ref su2, "Mode", true);
            StringUtil su3 = new StringUtil(null, 0);
            f.set_selectList(3, ref su3, "Reason", false);
            f.add_onChageAction(2, "^s:", "Remove:", 3, "vis:off/");
            f.add_onChageAction(2, "ALL", "*", 3, "vis:on/");
            f.set_checkBox1("Delete", false, 0, null);
            f.Obligatory = KjInputForm.ob_select1 | KjInputForm.ob_select2;
            f.P_MinLength[1] = 3;
            f.UserStr0 = "key";
            f.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler((s, e) => got[0] = e));
            return f;
        }

        [Fact]
        public void InputForm_ok_checks_rows_and_hands_back_values()
        {
            InputEndEventArgs[] got = new InputEndEventArgs[1];
            KjInputForm f = NewInputForm(got);
            f.Show();
            Pump();
            ComboBox[] c = Field<ComboBox[]>(f, "combos");
            Button ok = Field<Button>(f, "buttonOK");
            c[1].Text = "ab";                       // shorter than P_MinLength: stays open
            ok.PerformClick();
            Pump();
            Assert.Null(got[0]);
            Assert.True(f.Visible);
            c[1].Text = "  alice ";
            f.P_TrimChars[1] = " ";
            c[2].SelectedIndex = 1;                 // "Remove:" hides row 3 (not required then)
            Pump();
            Assert.False(c[3].Visible);
            Field<CheckBox>(f, "checkBox1").Checked = true;
            ok.PerformClick();
            Pump();
            Assert.NotNull(got[0]);
            Assert.True(got[0].result);
            Assert.Equal("alice", got[0].Select1);
            Assert.Equal("Remove: remove it", got[0].Select2);
            Assert.Equal(1, got[0].get_select2index(-1));
            Assert.Equal(1, got[0].check1);
            Assert.Equal("key", got[0].UserStr0);
            Assert.False(f.Visible);
        }

        [Fact]
        public void InputForm_cancel_and_result_file()
        {
            InputEndEventArgs[] got = new InputEndEventArgs[1];
            KjInputForm f = NewInputForm(got);
            f.Show();
            Pump();
            Field<Button>(f, "buttonCancel").PerformClick();
            Pump();
            Assert.False(got[0].result);
            Assert.Equal(0, got[0].check1);

            string rf = Path.Combine(Path.GetTempPath(), "forms_result_" + Guid.NewGuid().ToString("N") + ".txt");
            KjInputForm f2 = NewInputForm(got);
            f2.ResultFileMode = rf;
            f2.ResultFileMode_prefix = "r.";
            f2.Show();
            Pump();
            Field<ComboBox[]>(f2, "combos")[1].Text = "bob";
            Field<Button>(f2, "buttonOK").PerformClick();
            Pump();
            string txt = File.ReadAllText(rf);
            File.Delete(rf);
            Assert.Contains("r.inp1:bob\r\n", txt);
            Assert.Contains("r.inp2:Add: add it\r\n", txt);
            Assert.Contains("r.cBox:false\r\n", txt);
        }

        [Fact]
        public void MessageBox_buttons_answer_and_close_as_cancel()
        {
            MessageConfEventArgs[] got = new MessageConfEventArgs[1];
            KjMessageBox b = new KjMessageBox(10, 10, new ColorPack("white", null), "yesnocancel#Allow,Once,STOP",
                "caption", "?question", "Details", "sub text", "Allow?");
            b.use_checkBox1("remember", true);
            b.UserObject = "u";
            b.addEv_OnMessageConf((s, e) => got[0] = e);
            b.Show();
            Pump();
            Button b2 = Field<Button>(b, "button2");
            Assert.Equal("Once", b2.Text);
            b2.PerformClick();
            Pump();
            Assert.True(got[0].isNo);
            Assert.Equal(MessageConfEventArgs.ConfirmCode.waited_NG, got[0].Result);
            Assert.Equal(1, got[0].checkBox1);
            Assert.Equal("u", got[0].UserObject);
            Assert.Equal("no", b.Answer);

            // the static form most callers use: shown later on the owner's thread
            Form owner = new Form();
            owner.Show();
            Pump();
            Assert.True(KjMessageBox.execBy_DLG(owner, null, "yesno", "c", "m", null, null, "q",
                PopupMessage.DispMode.TopMost, (s, e) => got[0] = e));
            Pump();
            KjMessageBox shown = null;
            foreach (Form o in Application.OpenForms) if (o is KjMessageBox && o.Visible) shown = (KjMessageBox)o;
            Assert.True(shown.TopMost);
            Field<Button>(shown, "button1").PerformClick();
            Pump();
            Assert.True(got[0].isYes);
            owner.Close();

            KjMessageBox b3 = new KjMessageBox(10, 10, null, "ok", "c", "m");
            b3.addEv_OnMessageConf((s, e) => got[0] = e);
            b3.Show();
            Pump();
            b3.Close();
            Pump();
            Assert.True(got[0].isCancel);
        }

        [Fact]
        public void SelectForm_ok_gives_triple_and_cancel_gives_reordered_neta()
        {
            string[] neta = { "first", "1", "c1", "second", "2", "c2", "third", "3", "c3" };
            SelectOkEventArgs[] ok = new SelectOkEventArgs[1];
            SelectNgEventArgs[] ng = new SelectNgEventArgs[1];
            KjSelectForm f = new KjSelectForm(10, 10, new ColorPack("white", null), neta, 1, "title");
            f.set_userParam(7, "user");
            f.addEv_OnSelectOk((s, e) => ok[0] = e);
            f.Show();
            Pump();
            Field<Button>(f, "buttonOK").PerformClick();
            Pump();
            Assert.Equal("second", ok[0].listValue);
            Assert.Equal("2", ok[0].selectedValue);
            Assert.Equal("c2", ok[0].commentValue);
            Assert.Equal("user", ok[0].user_str);

            KjSelectForm g = new KjSelectForm(10, 10, null, neta, 2, "title");
            g.MultiSelect = true;
            g.addEv_OnSelectOk((s, e) => ok[0] = e);
            g.addEv_OnSelectNg((s, e) => ng[0] = e);
            g.Show();
            Pump();
            Field<Button>(g, "buttonUp").PerformClick();   // "third" moves above "second"
            ListBox lb = Field<ListBox>(g, "listBox1");
            lb.ClearSelected();
            lb.SetSelected(0, true);
            lb.SetSelected(1, true);
            Field<Button>(g, "buttonOK").PerformClick();
            Pump();
            Assert.Equal("1" + ok[0].Separator + "3", ok[0].selectedValue);
            Assert.Equal(new[] { "first", "1", "c1", "third", "3", "c3", "second", "2", "c2" }, ok[0].neta);

            KjSelectForm h = new KjSelectForm(10, 10, null, neta, 0, "title");
            h.UserObject = "o";
            h.addEv_OnSelectNg((s, e) => ng[0] = e);
            h.Show();
            Pump();
            Field<Button>(h, "buttonCancel").PerformClick();
            Pump();
            Assert.Equal("o", ng[0].UserObject);
            Assert.Equal(neta, ng[0].neta);
        }

        [Fact]
        public void MultiSelect_moves_items_and_keeps_indices()
        {
            MselectEndEventArgs[] got = new MselectEndEventArgs[1];
            KjMultiSelectForm f = new KjMultiSelectForm(10, 10, "msg", "caption", null);
            f.WithIndexMode = true;
            StringUtil sel = new StringUtil(null, 0);
            sel.add(5, "five");
            StringUtil src = new StringUtil(null, 0);
            src.add(8, "eight");
            src.add(9, "nine");
            f.setSelectedAlready(sel);
            f.setSelectSource(src);
            f.UserObject = "p";
            f.addEv_OnMselectEnd((s, e) => got[0] = e);
            f.Show();
            Pump();
            Field<ListBox>(f, "listUpper").SelectedIndex = 1;   // "nine" goes down
            Field<Button>(f, "button1").PerformClick();
            Field<Button>(f, "buttonOK").PerformClick();
            Pump();
            Assert.True(got[0].result);
            Assert.Equal("p", got[0].UserObject);
            string s1 = null;
            Assert.Equal(5, got[0].list.getTop(ref s1, true));
            Assert.Equal(9, got[0].list.getTop(ref s1, true));
            Assert.Equal("nine", s1);
            Assert.Equal(1, got[0].CountOkiz);

            // The saved form of the unselected list reads back as candidates.
            string saved = KjMultiSelectForm.conv_result_to_string(got[0].okiz, true, null);
            KjMultiSelectForm g = new KjMultiSelectForm(10, 10, "msg", "caption", null);
            g.setSelectSource(saved);
            g.addEv_OnMselectEnd((s, e) => got[0] = e);
            g.Show();
            Pump();
            Field<Button>(g, "buttonCancel").PerformClick();
            Pump();
            Assert.False(got[0].result);
            Assert.Equal("eight", got[0].okiz.getTop(true));
        }

        [Fact]
        public void PopupMessage_display_modes()
        {
            Assert.Equal(PopupMessage.DispMode.TopMost, PopupMessage.DispMode.OnTop);
            Assert.Equal(PopupMessage.DispMode.None, PopupMessage.DispMode.Default);
            Form owner = new Form();
            owner.StartPosition = FormStartPosition.Manual;
            owner.Location = new System.Drawing.Point(100, 100);
            owner.Show();
            Pump();
            // 773 = PosOutside | TopLevel | Width500 | Height400 (as accountSettings.cacheKeysFtp.cs passes it)
            Assert.True(PopupMessage.execBy_DLG(owner, "hello", 5, (PopupMessage.DispMode)773, null));
            Pump();
            PopupMessage shown = null;
            foreach (Form o in Application.OpenForms) if (o is PopupMessage) shown = (PopupMessage)o;
            Assert.NotNull(shown);
            Assert.True(shown.TopLevel);
            Assert.Equal(85, shown.Left);
            shown.Close();
            owner.Close();
        }
    }
}
