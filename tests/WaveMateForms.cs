// Helpers for WaveMate's form tests: made-up .caldelix files and answers to message boxes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class WaveMateForms
    {
        // A CALDELIX5000 file: launch pulse (peak and cursor 1) at sample 20, a reflection at
        // sample 400 (cursor 2), 0.25 ns a sample, VOP 66 %, with valid header and data CRCs.
        public static byte[] Caldelix(uint uid = 0x1234ABCD, byte unit = 1, byte month = 1)
        {
            const int fine = 100, samples = 2000;
            var file = new List<byte> { 1, 2, 3, 4, 24, month, 15, 14, 30, 5 };
            file.AddRange(BitConverter.GetBytes(uid));
            file.Add(unit);                                      // 1 meter, 0 feet
            file.AddRange(BitConverter.GetBytes((ushort)3));     // pulse 25 ns
            file.AddRange(BitConverter.GetBytes((ushort)660));   // VOP 66.0
            file.Add(0);                                         // 50 ohm
            file.AddRange(BitConverter.GetBytes((ushort)100));   // threshold 10.0
            file.Add(3);                                         // zoom x 8
            file.AddRange(BitConverter.GetBytes((ushort)4));     // zoom y
            foreach (int v in new[] { 0, 0, 20, 400, 20, 20 })   // offsets, cursors, zero, max
                file.AddRange(BitConverter.GetBytes(v == 0 ? 0 : (v + fine) * 4));
            file.AddRange(BitConverter.GetBytes((ushort)4000));
            file.AddRange(BitConverter.GetBytes(8192f));         // ground
            file.Add(0);                                         // header CRC
            var words = Enumerable.Repeat(8192, fine + samples).ToArray();
            for (int i = -3; i <= 3; i++) words[fine + 20 + i] = 8192 + 4000 - Math.Abs(i) * 500;
            for (int i = -5; i <= 5; i++) words[fine + 400 + i] = 8192 - 2500 + Math.Abs(i) * 200;
            foreach (int w in words) file.AddRange(BitConverter.GetBytes((ushort)w));
            file.Add(0);                                         // data CRC
            file.Add(0xFF);                                      // model
            byte[] b = file.ToArray();
            b[55] = Crc(b, 0, 1, 55);
            b[b.Length - 2] = Crc(b, 56, 2, b.Length - 58);
            return b;
        }

        static byte Crc(byte[] data, int index, int step, int count)
        {
            int crc = 0;
            for (int i = index; i < index + count; i += step)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x131 : crc << 1;
            }
            return (byte)crc;
        }

        public static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wavemate-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        // Pumps messages until the condition holds (or the time is up).
        public static bool Until(Func<bool> condition, int timeoutMs = 10000)
        {
            for (var sw = Stopwatch.StartNew(); !condition(); System.Threading.Thread.Sleep(20))
            {
                Application.DoEvents();
                if (sw.ElapsedMilliseconds > timeoutMs)
                    return false;
            }
            return true;
        }

        // Runs the action, answering each message box it opens with the named button (else OK) and taking
        // each folder dialog as it comes; returns the boxes' and dialogs' captions.
        public static List<string> Answer(string button, Action action)
        {
            var captions = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" || f.GetType().Name == "DialogForm").ToList())
                    {
                        captions.Add(box.Text);
                        var buttons = box.Controls.OfType<Button>().ToList();
                        var b = buttons.FirstOrDefault(x => x.Text.Replace("&", "") == button) ?? buttons.FirstOrDefault(x => x.Text == "OK");
                        if (b != null) b.PerformClick(); else box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }
    }
}
