using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.form;
using Xunit;

namespace TalmeVio.Tests
{
    // Issue 10: cross-page, batch, one-shot and merge seals of SignatureCreator over several pages.
    public class MultiPageSealTests
    {
        static readonly TestEnvironment env = TestEnvironment.Instance;
        static readonly string dir = Directory.CreateDirectory(Path.Combine(env.Root, "multipage")).FullName;
        static readonly byte[] Five = SignatureCreatorTests.Pdf(0, false, "one", "two", "three", "four", "five");
        static readonly byte[] Twelve = SignatureCreatorTests.Pdf(0, false, Enumerable.Range(1, 12).Select(i => "page " + i).ToArray());
        // Over more than 10 pages: 20% of the seal on the first and last page, 60% shared by the ten between.
        static readonly int[] TwelveWidths = { 24, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 24 };

        // A ring on transparent ground, w x h, PNG as Base64.
        static string Seal(int w, int h)
        {
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.Transparent);
                g.DrawEllipse(new Pen(Color.Red, 6), 4, 4, w - 8, h - 8);
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        static string Temp() => Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pdf");

        static SignatureCreator Creator(byte[] doc)
        {
            var sc = new SignatureCreator();
            Assert.True(sc.SetSignCert(Convert.ToBase64String(TestEnvironment.Der(env.RsaCert)), "sha256", TestEnvironment.Pin));
            sc.SetSignPDFBytes(doc, "");
            return sc;
        }

        // Each signature field's page (1-based) and widget rectangle (llx, lly, urx, ury).
        static List<(int page, float[] rect)> Pieces(byte[] pdf)
        {
            PDDocument doc = PDDocument.load(pdf, "");
            var pieces = new List<(int, float[])>();
            foreach (PDSignatureField f in doc.getSignatureFields())
            {
                var w = (PDAnnotationWidget)f.getWidgets().get(0);
                var r = w.getRectangle();
                pieces.Add((doc.getPages().indexOf(w.getPage()) + 1, new[] { r.getLowerLeftX(), r.getLowerLeftY(), r.getUpperRightX(), r.getUpperRightY() }));
            }
            return pieces;
        }

        // Every field valid by pdfsig, all over one byte range (one signature), and the verifier's result.
        static int Verify(string path, int fields)
        {
            string report = TestEnvironment.Run("pdfsig", "\"" + path + "\"");
            Assert.Equal(fields, Regex.Matches(report, "Signature is Valid").Count);
            Assert.Single(Regex.Matches(report, "Signed Ranges: .*").Cast<Match>().Select(m => m.Value).Distinct());
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(path, "");
            Assert.Equal(fields, verifier.GetSignaturesCount());
            return verifier.VerifyAllSignatures(2);
        }

        [Fact]
        public void AcrossPageSealPutsOneStripOnEachPageAtItsRightEdge()
        {
            SignatureCreator sc = Creator(Five);
            string output = Temp();
            Assert.Equal(0, sc.AcrossPageSeal(output, 1, -1, 0, 100, 1, Seal(120, 120), 120, 120));
            Assert.Equal(1, Verify(output, 5));
            var pieces = Pieces(File.ReadAllBytes(output));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, pieces.Select(p => p.page).OrderBy(p => p));
            // 30% of the seal on the first and last page, 40% shared by the three between, all at y 100 from the top.
            Assert.All(pieces, p => Assert.Equal(new[] { 595f, 842 - 100f, 842 - 220f }, new[] { p.rect[2], p.rect[3], p.rect[1] }));
            Assert.Equal(new[] { 16f, 16f, 16f, 36f, 36f }, pieces.Select(p => p.rect[2] - p.rect[0]).OrderBy(w => w));

            sc = Creator(Twelve);
            output = Temp();
            Assert.Equal(0, sc.AcrossPageSeal(output, 1, -1, 0, 100, 1, Seal(120, 120), 120, 120));
            Assert.Equal(TwelveWidths.Select(w => (float)w), Pieces(File.ReadAllBytes(output)).OrderBy(p => p.page).Select(p => p.rect[2] - p.rect[0]));

            sc = Creator(Five);
            Assert.Equal(-1, sc.AcrossPageSealSignatureAllPage(Temp(), 2, 4, 0, 100, 2, Seal(120, 120), 120, 120));
            Assert.Equal("(WELTANO)不支持的模式,当前只支持模式1", sc.GetErrorMsg());

            // An invisible signature leaves the new form without default resources: the strips are drawn all the same.
            sc = Creator(Five);
            sc.SetVisible(false);
            output = Temp();
            Assert.Equal(0, sc.AcrossPageSeal(output, 1, -1, 0, 100, 1, Seal(120, 120), 120, 120));
            Assert.Equal(1, Verify(output, 5));
        }

        [Fact]
        public void CrossPageStripsKeepTheirEdgeWhateverTheOrigin()
        {
            SignatureCreator sc = Creator(Five);
            sc.SetOriginalPointLocation(1);
            sc.SetAcrossPageMinWidth(30);
            string output = Temp();
            // With the origin at the bottom, y 742 is 100 from the top; the middle strips are 30 wide, the minimum, not 24.
            Assert.Equal(0, sc.AcrossPageSealSignatureAllPage(output, 2, 5, 0, 742, 1, Seal(120, 120), 120, 120));
            var pieces = Pieces(File.ReadAllBytes(output));
            Assert.Equal(new[] { 2, 3, 4, 5 }, pieces.Select(p => p.page).OrderBy(p => p));
            Assert.All(pieces, p => Assert.Equal(new[] { 595f, 742f }, new[] { p.rect[2], p.rect[3] }));
            Assert.Equal(new[] { 30f, 30f, 36f, 36f }, pieces.Select(p => p.rect[2] - p.rect[0]).OrderBy(w => w));
            // A minimum below their share (48 / 2) leaves them as wide as their share.
            sc = Creator(Five);
            sc.SetAcrossPageMinWidth(10);
            Assert.Equal(0, sc.AcrossPageSeal(output + "2", 2, 5, 0, 100, 2, Seal(120, 120), 120, 120));
            Assert.Equal(new[] { 24f, 24f, 36f, 36f }, Pieces(File.ReadAllBytes(output + "2")).Select(p => p.rect[2] - p.rect[0]).OrderBy(w => w));
        }

        [Fact]
        public void CrossPageSplitGivesEachPageItsStrip()
        {
            SignatureCreator sc = Creator(Five);
            // A seal twice as wide as high: each strip is as wide as its part of the picture.
            ICrossPageInfo[] strips = sc.CrossPageSplit(1, Seal(240, 120), 1, -1, 0, 200, -1, -1);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, strips.Select(s => s.pageNum));
            Assert.Equal(new[] { 72, 32, 32, 32, 72 }, strips.Select(s => s.width));
            Assert.All(strips, s => Assert.Equal(new[] { 595, 200, 120 }, new[] { s.x + s.width, s.y, s.height }));
            Assert.All(strips, s => Assert.Equal(120, new Bitmap(new MemoryStream(s.image)).Height));

            // Beyond 10 pages the strips are those that AcrossPageSeal draws, cut from the picture as wide as they are drawn.
            strips = Creator(Twelve).CrossPageSplit(1, Seal(120, 120), 1, -1, 0, 200, -1, -1);
            Assert.Equal(TwelveWidths, strips.Select(s => s.width));
            Assert.InRange(new Bitmap(new MemoryStream(strips[11].image)).Width, 23, 24);

            // A minimum below the middle strips' share leaves them as wide as their share: 48 / 2 drawn, the 47 px cut in two.
            sc.SetAcrossPageMinWidth(10);
            strips = sc.CrossPageSplit(1, Seal(120, 120), 1, 4, 0, 200, -1, -1);
            Assert.Equal(new[] { 36, 24, 24, 36 }, strips.Select(s => s.width));
            Assert.Equal(new[] { 23, 24 }, strips.Skip(1).Take(2).Select(s => new Bitmap(new MemoryStream(s.image)).Width));

            Assert.Null(sc.CrossPageSplit(2, Seal(240, 120), 1, -1, 0, 200, -1, -1));
            Assert.Equal("(WELTANO)暂不支持的切割类型", sc.GetErrorMsg());
        }

        [Fact]
        public void BatchSealSealsEveryListedPageUnderOneSignature()
        {
            SignatureCreator sc = Creator(Five);
            string output = Temp();
            // The signature on the last listed page; the first one is sealed all the same.
            Assert.Equal(0, sc.BatchSeal(output, new[] { 1, 3, 5 }, 5, 50, 60, 80, 80, Seal(80, 80)));
            Assert.Equal(1, Verify(output, 3));
            var pieces = Pieces(File.ReadAllBytes(output));
            Assert.Equal(new[] { 1, 3, 5 }, pieces.Select(p => p.page).OrderBy(p => p));
            Assert.All(pieces, p => Assert.Equal(new[] { 50f, 842 - 140f, 130f, 842 - 60f }, p.rect));

            sc = Creator(Five);
            Assert.Equal(0, sc.BatchSeal(output + "2", 2, 4, 2, 50, 60, 80, 80, Seal(80, 80)));
            Assert.Equal(new[] { 2, 3, 4 }, Pieces(File.ReadAllBytes(output + "2")).Select(p => p.page).OrderBy(p => p));
            // The signature's own field (the first) on the signature page, here the end page.
            sc = Creator(Five);
            Assert.Equal(0, sc.BatchSeal(output + "3", 2, 4, 4, 50, 60, 80, 80, Seal(80, 80)));
            Assert.Equal(new[] { 4, 2, 3 }, Pieces(File.ReadAllBytes(output + "3")).Select(p => p.page));
            // The seal must land on every page.
            Assert.Equal(-1, sc.BatchSeal(Temp(), 2, 4, 2, 600, 60, 80, 80, Seal(80, 80)));
            Assert.Equal("(WELTANO)盖章位置超出页面范围，请重新定位，超出的页面为:2, 3, 4...", sc.GetErrorMsg());
            Assert.Equal(-1, sc.BatchSeal(Temp(), 2, 6, 2, 50, 60, 80, 80, Seal(80, 80)));
            Assert.Equal("(WELTANO)多页签章，结束页码超出文档总页数。", sc.GetErrorMsg());
        }

        [Fact]
        public void BatchSignWritesTheTextOnEachPage()
        {
            SignatureCreator sc = Creator(Five);
            sc.SetBackGroundTextFontPath("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            string output = Temp();
            Assert.Equal(0, sc.BatchSign(output, 1, 2, 1, 100, 700, 200, 60, "Approved"));
            Assert.Equal(1, Verify(output, 2));
            Assert.Equal(2, Regex.Matches(TestEnvironment.Run("pdftotext", "-layout \"" + output + "\" -"), "Approved").Count);
        }

        [Fact]
        public void DisposableSealSignTurnsEverySealBySetRotation()
        {
            SignatureCreator sc = Creator(Five);
            string seal = Seal(120, 60);
            sc.AddDisposablePageSealInfo(1, 50, 100, 120, 60, seal);
            sc.AddDisposablePageSealInfo(3, 50, 100, 120, 60, seal);
            sc.AddDisposablePageSealInfo(4, 300, 400, 120, 60, seal);
            string output = Temp();
            Assert.Equal(0, sc.DisposableSealSign(output));
            Assert.Equal(1, Verify(output, 3));
            Assert.Equal(new[] { (1, 50f, 842 - 160f), (3, 50f, 842 - 160f), (4, 300f, 842 - 460f) },
                Pieces(File.ReadAllBytes(output)).Select(p => (p.page, p.rect[0], p.rect[1])).OrderBy(p => p.page));

            // Turned a quarter: each box 60 x 120, placed as on the page turned.
            sc = Creator(Five);
            sc.SetRotation(90);
            sc.AddDisposablePageSealInfo(1, 50, 100, 120, 60, seal);
            sc.AddDisposablePageSealInfo(2, 50, 100, 120, 60, seal);
            Assert.Equal(0, sc.DisposableSealSign(output + "2"));
            Assert.All(Pieces(File.ReadAllBytes(output + "2")), p => Assert.Equal(new[] { 100f, 50f, 160f, 170f }, p.rect));

            sc.ClearDisposablePageSealInfo();
            Assert.Equal(-1, sc.DisposableSealSign(Temp()));
            Assert.Equal("(WELTANO)SealPosition,参数image为空错误", sc.GetErrorMsg());

            // An invisible first seal leaves the new form without default resources: the others are drawn all the same.
            sc = Creator(Five);
            sc.SetVisible(false);
            sc.AddDisposablePageSealInfo(1, 50, 100, 120, 60, seal);
            sc.AddDisposablePageSealInfo(3, 50, 100, 120, 60, seal);
            Assert.Equal(0, sc.DisposableSealSign(output + "3"));
            Assert.Equal(1, Verify(output + "3", 2));
        }

        // The merge seal hashes seal pictures with the image utility named in the registry (libweltano.so here).
        static void WithImageUtility(Action test)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WELTANO\SealSign"))
            {
                object old = key.GetValue("ImageCVProcessPath");
                key.SetValue("ImageCVProcessPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libweltano.so"));
                try { test(); }
                finally
                {
                    if (old == null) key.DeleteValue("ImageCVProcessPath", false);
                    else key.SetValue("ImageCVProcessPath", old);
                }
            }
        }

        [Fact]
        public void MergeSealIsSignedThenAddedToTheSameDocumentAndChecked() => WithImageUtility(() =>
        {
            string source = Temp();
            File.WriteAllBytes(source, Five);
            // Phase one, where the key is: a cross-page seal over the document, signed with the merge attribute.
            SignatureCreator client = Creator(Five);
            Assert.True(client.UseMergeSealModel(source, true));
            string local = Temp();
            Assert.Equal(0, client.AcrossPageSeal(local, 1, 4, 0, 100, 1, Seal(120, 120), 120, 120));
            string info = client.GetMergeSealIncrementInfo();
            Assert.Contains("\"type\": 3", Encoding.UTF8.GetString(Convert.FromBase64String(info)));

            // Phase two, without the key: the same seal added to the same document from the info alone.
            var server = new SignatureCreator();
            string merged = Temp();
            Assert.True(server.AddMergeSealIncrementInfo(source, true, merged, info), server.GetErrorMsg());
            foreach (string output in new[] { local, merged })
            {
                // The signature covers the document and the closing %%EOF; the seal's place is checked by the verifier.
                Assert.Contains("[0 - " + Five.Length + "]", TestEnvironment.Run("pdfsig", "\"" + output + "\""));
                Assert.Equal(1, Verify(output, 4));
            }

            // A seal moved after signing: pdfsig can't see it, the merge-seal check does.
            byte[] pdf = File.ReadAllBytes(merged);
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            Match rect = new Regex(@"/Rect\s*\[\s*(\d+)").Match(text, Five.Length);
            int at = rect.Groups[1].Index;
            pdf[at] = (byte)(pdf[at] == (byte)'9' ? '8' : pdf[at] + 1);
            string moved = Temp();
            File.WriteAllBytes(moved, pdf);
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(moved, "");
            Assert.Equal(-1, verifier.VerifyAllSignatures(2));
            Assert.Equal("(WELTANO)验证签名失败(-44)", verifier.GetErrorMsg());
        });

        [Fact]
        public void MergeSealsOfTwoSignersAreJoinedByUtilToolIntoOneDocument() => WithImageUtility(() =>
        {
            string source = Temp();
            File.WriteAllBytes(source, Five);
            var util = new UtilTool();
            util.InitMergeSealInfo();
            // Each signer seals the same document on its own: one seal, and a batch seal over pages 2 to 4.
            SignatureCreator first = Creator(Five), second = Creator(Five);
            Assert.True(first.UseMergeSealModel(source, true) && second.UseMergeSealModel(source, true));
            Assert.Equal(0, first.SealPosition(Temp(), 1, 100, 100, 90, 90, "", Seal(90, 90)));
            Assert.Equal(0, second.BatchSeal(Temp(), 2, 4, 2, 300, 500, 90, 90, Seal(90, 90)));
            Assert.True(util.AddMergeSealItemInfo(first.GetMergeSealIncrementInfo()));
            Assert.True(util.AddMergeSealItemInfo(second.GetMergeSealIncrementInfo()));

            string merged = Temp();
            Assert.True(util.AppendMergeSealSerializableInfoUsePath(source, true, util.CreateMergeSealSerializableInfo(), merged), util.GetErrorMsg());
            string report = TestEnvironment.Run("pdfsig", "\"" + merged + "\"");
            Assert.Equal(4, Regex.Matches(report, "Signature is Valid").Count);
            Assert.Equal(4, Regex.Matches(report, @"Signed Ranges: \[0 - " + Five.Length + @"\]").Count);
            var verifier = new SignatureVerifier();
            verifier.SetVerifyPDF(merged, "");
            Assert.Equal(1, verifier.VerifyAllSignatures(2));
            Assert.Equal(new[] { 1, 2, 3, 4 }, Pieces(File.ReadAllBytes(merged)).Select(p => p.page).OrderBy(p => p));
        });
    }
}
