/*
 * Opens the real Window on a shared message-loop thread and works it through its controls the way
 * a user would: loading a file given at start, paging and seeking through the hex view, saving the
 * report, extracting trailing data and refusing to overwrite the source. Ui sends each read and
 * action to the window's thread with Invoke and waits for asynchronous results by polling. Modal
 * dialogs are opened with Press, which does not wait, and then found by caption among the open
 * forms. Dispose closes every open form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static ImageInspector.Tests.Images;

namespace ImageInspector.Tests
{
    /// <summary>
    /// The real Window, shown on the one UI thread that all tests share (Mono hands every
    /// BackgroundWorker completion to the first thread that ran a message loop) and driven
    /// through its buttons and text boxes as a user would; its load on Shown has finished when
    /// the constructor returns.
    /// </summary>
    sealed class Ui:IDisposable
    {
        /// <summary>
        /// Created once for all tests; the thread and its loop run until the process exits.
        /// </summary>
        static readonly Control loop=StartLoop();
        static Control StartLoop()
        {
            Control c=null;var ready=new ManualResetEventSlim();
            // The handle is created before ready is set, so Invoke on this control works as soon
            // as StartLoop returns; Application.Run then keeps the loop alive.
            var t=new Thread(()=>{c=new Control();c.CreateControl();ready.Set();Application.Run();}){IsBackground=true};
            t.SetApartmentState(ApartmentState.STA);t.Start();ready.Wait();return c;
        }
        readonly Window window;
        public Ui(string path)
        {
            var shown=new ManualResetEventSlim();
            // The Shown handler is attached before Show, so the event cannot be missed.
            window=(Window)loop.Invoke(new Func<Window>(()=>{var w=new Window(path);w.Shown+=delegate{shown.Set();};w.Show();return w;}));
            Assert.True(shown.Wait(30000));
            // The open button being enabled is taken as the sign that loading has finished.
            Until(()=>Find<Button>("Открыть картинку…").Enabled);
        }
        public T Do<T>(Func<T> f){return (T)window.Invoke(f);}
        static IEnumerable<Control> All(Control c){foreach(Control x in c.Controls){yield return x;foreach(var y in All(x))yield return y;}}
        /// <summary>
        /// Single throws when no control or more than one control has this text, so captions
        /// searched for must be unique.
        /// </summary>
        T Find<T>(string text,Control within=null) where T:Control{return All(within??window).OfType<T>().Single(x=>x.Text==text);}
        /// <summary>
        /// Polls every 50 ms and fails after 300 tries, about 15 seconds.
        /// </summary>
        public void Until(Func<bool> done){for(int i=0;!Do(done);i++){Assert.True(i<300,"timed out");Thread.Sleep(50);}}
        public bool Enabled(string button){return Do(()=>Find<Button>(button).Enabled);}
        /// <summary>
        /// The file path box is the first text box in depth-first order.
        /// </summary>
        public string FileBox{get{return Do(()=>All(window).OfType<TextBox>().First().Text);}}
        /// <summary>
        /// The status is found as the only label whose text is not the offset caption.
        /// </summary>
        public string Status{get{return Do(()=>All(window).OfType<Label>().Single(l=>l.Text!="Смещение:").Text);}}
        /// <summary>
        /// The offset box is found as the last single-line text box.
        /// </summary>
        public string Offset{get{return Do(()=>All(window).OfType<TextBox>().Last(t=>!t.Multiline).Text);}set{Do(()=>All(window).OfType<TextBox>().Last(t=>!t.Multiline).Text=value);}}
        /// <summary>Brings the tab to the front, as a click on it would, and returns its text.</summary>
        public string Tab(string title)
        {
            // Each tab page holds exactly one multiline text box with its text.
            return Do(()=>{var page=Find<TabPage>(title);((TabControl)page.Parent).SelectedTab=page;return N(All(page).OfType<TextBox>().Single(t=>t.Multiline).Text);});
        }
        public void Click(string button){Do(()=>{Find<Button>(button).PerformClick();return 0;});}
        /// <summary>Clicks without waiting, for a button that opens a modal dialog.</summary>
        public void Press(string button,Form on=null){Do(()=>{var b=Find<Button>(button,on);window.BeginInvoke(new Action(b.PerformClick));return 0;});}
        /// <summary>Waits for a form other than the window, a MessageBox or a file dialog, with the caption given.</summary>
        public Form Dialog(string caption)
        {
            // LastOrDefault picks the most recently opened matching form.
            Form f=null;Until(()=>(f=Application.OpenForms.Cast<Form>().LastOrDefault(x=>x!=window&&x.Visible&&x.Text==caption))!=null);return f;
        }
        /// <summary>Types a full path into the save dialog's file name, whose default is given, and presses Save.</summary>
        public void SaveAs(string suggested,string target)
        {
            // The file name field is recognised by its default text; Save is then looked up inside
            // the dialog only.
            var d=Dialog("Save As");Do(()=>All(d).OfType<ComboBox>().Single(c=>c.Text==suggested).Text=target);Press("Save",d);
        }
        /// <summary>Waits for the window's error box and closes it with OK.</summary>
        public void DismissError(){Press("OK",Dialog("Image Inspector"));Until(()=>Application.OpenForms.Count==1);}
        public void Dispose()
        {
            // Reverse order closes dialogs before the main window.
            Do(()=>{foreach(var f in Application.OpenForms.Cast<Form>().Reverse().ToList())f.Close();return 0;});
        }
    }

    public class WindowTests
    {
        [Fact]
        public void StartLoadsTheImageGiven()
        {
            string path=Save(Png());
            using(var ui=new Ui(path))
            {
                Assert.Equal(path,ui.FileBox);
                Assert.Contains("Файл: "+path+"\n",ui.Tab("Обзор"));
                Assert.Contains("PNG IEND",ui.Tab("Структура"));
                Assert.Equal("Готово. Исходный файл не изменён.",ui.Status);
            }
        }

        [Fact]
        public void HexPagesAndGoesToAnOffset()
        {
            // Bytes are i % 251, so offset 0x40 holds 0x40 ('@') and the last row at 0x1380 = 4992
            // starts with 4992 − 19 × 251 = 223 = 0xDF.
            string path=Save(Enumerable.Range(0,5000).Select(i=>(byte)(i%251)).ToArray());
            using(var ui=new Ui(path))
            {
                string page=ui.Tab("HEX — все байты");
                Assert.Contains("; диапазон 0x0 — 0x1000 (конец не включён)\n",page);
                Assert.Contains("\n000000000040  40 41 42 43 44 45 46 47 48 49 4A 4B 4C 4D 4E 4F  | @ABCDEFGHIJKLMNO\n",page);
                ui.Click("4 КиБ →");
                page=ui.Tab("HEX — все байты");
                Assert.Contains("диапазон 0x1000 — 0x1388",page);
                // 5000 bytes is 0x1388, so the last row has only 8 bytes and is padded.
                Assert.EndsWith("\n000000001380  DF E0 E1 E2 E3 E4 E5 E6                          | ........\n",page);
                ui.Click("4 КиБ →");
                // Paging forward from the last page leaves it unchanged.
                Assert.Equal(page,ui.Tab("HEX — все байты"));
                ui.Click("← 4 КиБ");
                Assert.Contains("диапазон 0x0 — 0x1000",ui.Tab("HEX — все байты"));
                ui.Offset="0x1100";ui.Click("Перейти");
                Assert.Contains("диапазон 0x1100 — 0x1388",ui.Tab("HEX — все байты"));
                // A decimal offset is accepted and rewritten in hex.
                ui.Offset="4096";ui.Click("Перейти");
                Assert.Equal(page,ui.Tab("HEX — все байты"));
                Assert.Equal("0x1000",ui.Offset);
                // Offset 5000 equals the file length, one past the last byte, so an error box
                // opens; page and typed text stay as they were.
                ui.Offset="5000";ui.Press("Перейти");
                ui.DismissError();
                Assert.Equal(page,ui.Tab("HEX — все байты"));
                Assert.Equal("5000",ui.Offset);
            }
        }

        [Fact]
        public void SaveReportWritesAllTabsAsUtf8WithBom()
        {
            string path=Save(Cat(Png(),Zip("secret.txt","top secret data"))),target=path+".report.txt";
            using(var ui=new Ui(path))
            {
                Assert.True(ui.Enabled("Сохранить отчёт…"));
                ui.Press("Сохранить отчёт…");ui.SaveAs(Path.GetFileName(target),target);
                ui.Until(()=>ui.Status=="Отчёт сохранён: "+target);
                byte[] report=File.ReadAllBytes(target);
                // The report starts with the UTF-8 byte order mark.
                Assert.Equal(new byte[]{0xEF,0xBB,0xBF},report.Take(3));
                string text=Encoding.UTF8.GetString(report,3,report.Length-3);
                // Each tab's text, with line ends folded, must appear whole in the report.
                foreach(var tab in new[]{"Обзор","Структура","EXIF / метаданные","Текст","Находки"})Assert.Contains(ui.Tab(tab),N(text));
                Assert.Contains("\r\n=== НАХОДКИ ===\r\nПОСЛЕ КОНЦА ИЗОБРАЖЕНИЯ",text);
            }
        }

        [Fact]
        public void ExtractCopiesTheBytesAfterTheImage()
        {
            byte[] zip=Zip("secret.txt","top secret data");
            string path=Save(Cat(Png(),zip)),target=path+".tail.bin";
            using(var ui=new Ui(path))
            {
                Assert.True(ui.Enabled("Извлечь хвост…"));
                ui.Press("Извлечь хвост…");ui.SaveAs(Path.GetFileName(target),target);
                ui.Until(()=>ui.Status=="Данные сохранены: "+target);
                // The extracted tail is byte for byte the appended ZIP.
                Assert.Equal(zip,File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void ExtractIsOfferedOnlyWithTrailingData()
        {
            using(var ui=new Ui(Save(Png())))
            {
                Assert.True(ui.Enabled("Сохранить отчёт…"));
                // Without trailing data, extract stays disabled while the report can still be
                // saved.
                Assert.False(ui.Enabled("Извлечь хвост…"));
            }
        }

        [Theory,InlineData("Сохранить отчёт…",".report.txt"),InlineData("Извлечь хвост…",".tail.bin")]
        public void OutputRefusesTheSourceImage(string button,string suggested)
        {
            byte[] image=Cat(Png(),"tail");string path=Save(image);
            using(var ui=new Ui(path))
            {
                // Picks the source image itself as the output path.
                ui.Press(button);ui.SaveAs(Path.GetFileName(path)+suggested,path);
                // The existing file first raises a box captioned Save, answered with OK, and then
                // the window shows its own error.
                ui.Press("OK",ui.Dialog("Save"));
                ui.DismissError();
                Assert.Equal("Готово. Исходный файл не изменён.",ui.Status);
                // The source file keeps every byte.
                Assert.Equal(image,File.ReadAllBytes(path));
            }
        }
    }
}
