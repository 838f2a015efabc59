using System;
using System.Threading;
using System.Threading.Tasks;
using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    public class TimeEventLSutilTests
    {
        [Fact]
        public void SectionEventsFireOnceThenWaitTheirInterval()
        {
            using (var t = new TorveNixTestDir())
            {
                string f = t.Write("events.txt", "UTF-8", "//HTTP other", "web,NOW(+5sec)",
                    "//POP3 accounts", "acc1,NOW(+60sec)", "# acc9,NOW(+1sec)", "acc2,NOW(+2min)", "//---", "late,NOW(+1sec)");
                var te = new TimeEvent(true);
                Assert.True(te.registEvent_sync(f, "POP3", null, true) >= 0);
                Assert.Equal(60, te.getInterval("acc1"));
                Assert.Equal(120, te.getInterval("acc2"));
                Assert.Equal(-1, te.getInterval("web"));
                Assert.Equal(-1, te.getInterval("acc9"));
                Assert.Equal(-1, te.getInterval("late"));

                Assert.Equal(2, te.getMaturedEvent_sync(true).Length);
                Assert.Equal(0, te.getMaturedEvent_sync(true).Length);

                // a shorter interval than the wait left makes the event due at once
                Assert.True(te.changeInterval_sync("acc2", 30));
                Assert.Equal(30, te.getInterval("acc2"));
                Assert.Equal("acc2", te.getMaturedEvent_sync(true).getTop(true));
                Assert.True(te.changeInterval_sync("acc1", -1));
                // acc2's cleared tick was re-armed from now, 30 s ahead
                Assert.True(te.getMaturedEvent_sync(false).Contains("acc1"));

                Assert.Equal(2, te.delEventAll_sync("acc"));
                Assert.Equal(-1, te.getInterval("acc1"));
            }
        }

        [Fact]
        public void TimedRulesArmAtTheirSecondAndClearedTicksFromNow()
        {
            using (var t = new TorveNixTestDir())
            {
                while (DateTime.Now.Second >= 55) Thread.Sleep(500);
                string at = DateTime.Now.AddSeconds(3).ToString("HH:mm:ss");
                string f = t.Write("events.txt", "UTF-8", "//POP3 accounts", "acc1," + at + "(+3600sec)", "fast,NOW(+1sec)", "//---");
                var te = new TimeEvent(true);
                Assert.True(te.registEvent_sync(f, "POP3", null, true) >= 0);
                Assert.Equal(3600, te.getInterval("acc1"));
                Assert.False(te.getMaturedEvent_sync(false).Contains("acc1"));

                // a cleared tick of a 1 s event is re-armed at once, not stepped up from tick 0
                Assert.True(te.changeInterval_sync("fast", -1));
                var run = Task.Run(() => te.getMaturedEvent_sync(true));
                Assert.True(run.Wait(10000));
                Assert.True(run.Result.Contains("fast"));

                Thread.Sleep(4000);
                Assert.True(te.getMaturedEvent_sync(false).Contains("acc1"));
            }
        }

        [Fact]
        public void PairsSurvivePagingDeletesRenumberAndTheFile()
        {
            using (var t = new TorveNixTestDir())
            {
                var ls = new LSutil();
                for (int i = 0; i < 40; i++)
                {
                    Assert.Equal(i, ls.put_nM(1000 + i, "s" + i));
                }
                Assert.True(ls.delete_nM(3));
                Assert.True(ls.deleteByLong_nM(1035));
                Assert.Equal(38, ls.Length);
                Assert.Equal(-7, ls.getLong_nM(3, -7));
                Assert.Equal(40, ls.put_nM(2000, "new"));
                Assert.Equal(1036, ls.getLong_byString_nM("s36", -1));

                Assert.Equal(39, ls.renumber_nM());
                for (int i = 0; i < 39; i++)
                {
                    long lv;
                    string s;
                    Assert.True(ls.getValues_nM(i, out lv, out s));
                    Assert.Equal(lv == 2000 ? "new" : "s" + (lv - 1000), s);
                }

                string f = t.Dir + "\\pairs.txt";
                Assert.Equal(39, ls.saveToFile_nM(f, LSutil.DefaultSeparator, false));
                var back = new LSutil(f, false, null, false);
                Assert.Equal(39, back.Length);
                Assert.Equal(2000, back.getLong_byString_nM("new", -1));
                Assert.Equal("s39", back.getString_byLong(1039, null));
            }
        }
    }
}
