using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.EltaRen.Ui
{
    /// <summary>One runner run from the start with the shipped EltaRen.ini (UiMode=Canvas), shared by the tests below.</summary>
    public sealed class CanvasRun
    {
        public readonly string Output;
        public readonly Bitmap Before, After;

        public CanvasRun()
        {
            var dir = Path.Combine(Path.GetTempPath(), "eltaren-ui-" + Guid.NewGuid().ToString("N"));
            string before = Path.Combine(dir, "before.png"), after = Path.Combine(dir, "after.png");
            Output = Repo.RunGame(60000, "duty on", "wait 300", "spawn ped a_m_y_business_01", "cmd STPAskId", "wait 500",
                "screenshot " + before, "key F10", "wait 500", "cmd CanvasClick 400 240", "wait 300", "screenshot " + after,
                "cmd ReloadEltaRen", "quit");
            Before = Load(before);
            After = Load(after);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static Bitmap Load(string png) => File.Exists(png) ? new Bitmap(new MemoryStream(File.ReadAllBytes(png))) : null;

        public int At(string fragment) => Output.IndexOf(fragment, StringComparison.Ordinal);
    }

    public class CanvasRunTests : IClassFixture<CanvasRun>
    {
        private static readonly Color Frame = Color.FromArgb(255, 54, 62, 58);   // the runner's empty frame
        private readonly CanvasRun run;

        public CanvasRunTests(CanvasRun run) { this.run = run; }

        [Fact]
        public void DutyOnRunsEveryPhaseBuildsTheCanvasAndStartsTheMainLoop()
        {
            Assert.True(run.At("OnDuty: all service phases attempted") >= 0, run.Output);
            Assert.Equal(-1, run.At("OnDuty:   ✗"));
            Assert.InRange(run.At("OnDuty: MdtCanvas ready"), 0, run.At("Main loop started"));
            Assert.Equal(-1, run.At("constructing MdtHtmlHost"));
        }

        [Fact]
        public void ToggleKeyOpensTheCanvasMdtAndTheScreenshotShowsIt()
        {
            Assert.True(run.At("MdtCanvas: opened.") >= 0, run.Output);
            // A point in the launcher column of the desktop (origin 320,180 on the 1920x1080 frame): empty before F10, drawn after.
            Assert.Equal(Frame.ToArgb(), run.Before.GetPixel(410, 580).ToArgb());
            var c = run.After.GetPixel(410, 580);
            Assert.NotEqual(Frame.ToArgb(), c.ToArgb());
            Assert.True(c.B > c.R && c.B > c.G && c.GetBrightness() < 0.2f, "launcher pixel " + c);
        }

        [Fact]
        public void PedLookupListsThePedWhoseIdWasRun()
        {
            var m = Regex.Match(run.Output, @"ID Check: (\S+) (\S+) \(recent count: 1\)");
            Assert.True(m.Success, run.Output);
            Assert.True(run.At("MdtCanvas: opened PED LOOKUP.") >= 0);
            // The first row's name label ("Surname, Forename") sits at 558,320: drawn here the same way on the row's own colour,
            // it must match the screenshot pixel for pixel (and a different name must not).
            Assert.True(Mismatch(m.Groups[2].Value + ", " + m.Groups[1].Value) < 0.02, "name not drawn in the list");
            Assert.True(Mismatch(m.Groups[1].Value + ", " + m.Groups[2].Value) > 0.2);
        }

        private double Mismatch(string name)
        {
            const int X = 558, Y = 320, W = 300, H = 20;
            var bg = run.After.GetPixel(X + 480, Y + 10);
            using (var bmp = new Bitmap(W, H))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Point))
            using (var brush = new SolidBrush(Color.FromArgb(255, 232, 236, 242)))
            {
                g.Clear(bg);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.DrawString(name, font, brush, 0, 0);
                int ink = 0, wrong = 0;
                for (int x = 0; x < W; x++)
                    for (int y = 0; y < H; y++)
                    {
                        bool a = bmp.GetPixel(x, y).ToArgb() != bg.ToArgb(), b = run.After.GetPixel(X + x, Y + y).ToArgb() != bg.ToArgb();
                        if (a || b) { ink++; if (bmp.GetPixel(x, y).ToArgb() != run.After.GetPixel(X + x, Y + y).ToArgb()) wrong++; }
                    }
                return ink == 0 ? 1 : (double)wrong / ink;
            }
        }

        [Fact]
        public void ReloadCommandAnswersThatRescueReloadIsHtmlOnly()
        {
            Assert.True(run.At("[notify] ~y~EltaRen~s~~n~Rescue reload only supported in HTML mode.") >= 0, run.Output);
            Assert.Equal(-1, run.At("Tearing down HTML host"));
        }
    }
}
