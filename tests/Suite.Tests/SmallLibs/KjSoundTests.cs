using System;
using System.IO;
using KjSoundNs;
using Suite.Tests.TorveNix;
using Xunit;

namespace Suite.Tests.SmallLibs
{
    public class KjSoundTests
    {
        [Fact]
        public void VolumesAreSetAndReadBackAndSoundsPlay()
        {
            using (var t = new TorveNixTestDir())
            {
                Assert.Equal("OK:", KjSound.setMasterVolume(500, 1));
                int vol, mute;
                Assert.Equal("OK:", KjSound.getMasterVolume(out vol, out mute));
                Assert.Equal(499, vol);
                Assert.Equal(1, mute);

                Assert.Equal(0, KjSound.waveOutSetVolume(IntPtr.Zero, 0x80008000));
                uint wave;
                Assert.Equal(0, KjSound.waveOutGetVolume(IntPtr.Zero, out wave));
                Assert.Equal(0x80008000u, wave);

                Assert.True(KjSound.playWav(t.Write("chime.wav", "RIFF")));
                Assert.False(KjSound.playWav(t.Dir + "\\missing.wav"));
            }
        }

        [Fact]
        public void MidiFilesAreReadIntoTimedEvents()
        {
            using (var t = new TorveNixTestDir())
            {
                // format 0, 96 ticks per quarter; tempo 250000 us; note on, note off by running status 96 ticks later
                byte[] smf = {
                    (byte)'M', (byte)'T', (byte)'h', (byte)'d', 0, 0, 0, 6, 0, 0, 0, 1, 0, 96,
                    (byte)'M', (byte)'T', (byte)'r', (byte)'k', 0, 0, 0, 18,
                    0x00, 0xFF, 0x51, 0x03, 0x03, 0xD0, 0x90,
                    0x00, 0x90, 0x3C, 0x64,
                    0x60, 0x3C, 0x00,
                    0x00, 0xFF, 0x2F, 0x00,
                };
                string f = t.Dir.Replace('\\', '/') + "/a.mid";
                File.WriteAllBytes(f, smf);
                var seq = new KjMidSeq.MidiFileReader(f, null).Sequence;
                Assert.Equal(96, seq.Division);
                Assert.Equal(3, seq.Events.Count);
                Assert.Equal(250000, seq.Events[0].Tempo);
                Assert.Equal(0x643C90, seq.Events[1].Message);
                Assert.Equal(96, seq.Events[2].Tick);
                Assert.Equal(0x003C90, seq.Events[2].Message);
            }
        }
    }
}
