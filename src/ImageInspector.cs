/*
 * Lets the user open or drop a file, runs a Scanner on it in a background worker, and fills five
 * read-only text tabs from the returned Result, while a hex tab reads 4096-byte pages straight
 * from disk. The fields path, pos, result and busy are shared by all handlers: LoadFile sets path
 * and resets pos, the worker's completion stores result, and ShowHex, SaveReport and Extract read
 * them. While a scan runs, busy blocks new loads, drops and hex paging. Reports and extracted data
 * go only to a file the user picks, and the source image's own path is refused.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ImageInspector
{
    public sealed class Window:Form
    {
        TextBox file=new TextBox(),summary=Box(),structure=Box(),metadata=Box(),strings=Box(),findings=Box(),hex=Box(),offset=new TextBox();
        Button open=new Button(),save=new Button(),extract=new Button(),prev=new Button(),next=new Button(),go=new Button();
        /// <summary>
        /// result holds the last finished scan and is null during a scan or after a failed one; pos
        /// is the first byte of the hex page; busy is true from the start of LoadFile until the
        /// worker completes.
        /// </summary>
        Label status=new Label();Result result;string path;long pos;bool busy;
        static TextBox Box(){return new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Font=new Font("Consolas",10f)};}
        public Window(string initial)
        {
            Text="Image Inspector — содержимое картинки";Size=new Size(1100,760);MinimumSize=new Size(800,500);StartPosition=FormStartPosition.CenterScreen;
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Padding=new Padding(10)};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,30));Controls.Add(root);
            var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));
            file.ReadOnly=true;file.Dock=DockStyle.Fill;open.Text="Открыть картинку…";open.Dock=DockStyle.Fill;top.Controls.Add(file,0,0);top.Controls.Add(open,1,0);root.Controls.Add(top,0,0);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};save.Text="Сохранить отчёт…";save.Width=165;save.Enabled=false;extract.Text="Извлечь хвост…";extract.Width=170;extract.Enabled=false;
            buttons.Controls.Add(save);buttons.Controls.Add(extract);root.Controls.Add(buttons,0,1);
            var tabs=new TabControl{Dock=DockStyle.Fill};
            AddTab(tabs,"Обзор",summary);AddTab(tabs,"Структура",structure);AddTab(tabs,"EXIF / метаданные",metadata);AddTab(tabs,"Текст",strings);AddTab(tabs,"Находки",findings);
            TabPage hexTab=new TabPage("HEX — все байты");var hexRoot=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};hexRoot.RowStyles.Add(new RowStyle(SizeType.Absolute,35));hexRoot.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            var nav=new FlowLayoutPanel{Dock=DockStyle.Fill};prev.Text="← 4 КиБ";next.Text="4 КиБ →";go.Text="Перейти";offset.Width=150;offset.Text="0x0";nav.Controls.Add(prev);nav.Controls.Add(next);nav.Controls.Add(new Label{Text="Смещение:",AutoSize=true,Padding=new Padding(0,6,0,0)});nav.Controls.Add(offset);nav.Controls.Add(go);hexRoot.Controls.Add(nav,0,0);hexRoot.Controls.Add(hex,0,1);hexTab.Controls.Add(hexRoot);tabs.TabPages.Add(hexTab);root.Controls.Add(tabs,0,2);
            status.Dock=DockStyle.Fill;status.Text="Выберите файл. Все операции с исходником — только чтение.";root.Controls.Add(status,0,3);
            open.Click+=delegate{using(var d=new OpenFileDialog{Filter="Картинки|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.tif;*.tiff;*.avif;*.heic|Все файлы|*.*"})if(d.ShowDialog()==DialogResult.OK)LoadFile(d.FileName);};
            save.Click+=delegate{SaveReport();};extract.Click+=delegate{Extract();};
            // Clamps at zero, so from pos 0x800 it goes to 0, not to a negative offset; with no
            // file loaded ShowHex simply returns.
            prev.Click+=delegate{if(!busy){pos=Math.Max(0,pos-4096);ShowHex();}};
            // Moves only if another page starts inside the file: for a 5000-byte file, pos 0
            // becomes 4096 because 4096 < 5000, but from 4096 it stays put because 8192 is not
            // below 5000.
            next.Click+=delegate{if(!busy&&path!=null){try{long size=new FileInfo(path).Length;if(pos+4096<size)pos+=4096;ShowHex();}catch(Exception ex){Error(ex);}}};
            // Accepts hex with a 0x prefix or plain decimal; Math.Max(1,size) lets offset 0 pass
            // for an empty file, and any parse or range error goes to a message box with pos
            // unchanged.
            go.Click+=delegate{if(busy||path==null)return;try{string v=offset.Text.Trim();long value=v.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?Convert.ToInt64(v.Substring(2),16):long.Parse(v);long size=new FileInfo(path).Length;if(value<0||value>=Math.Max(1,size))throw new ArgumentException("Смещение за пределами файла");pos=value;ShowHex();}catch(Exception e){Error(e);}};
            AllowDrop=true;DragEnter+=delegate(object sender,DragEventArgs e){if(!busy&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};
            // Only the first dropped file is loaded, and not while a scan is running.
            DragDrop+=delegate(object sender,DragEventArgs e){var a=(string[])e.Data.GetData(DataFormats.FileDrop);if(a.Length>0&&!busy)LoadFile(a[0]);};
            summary.Text="Откройте или перетащите картинку.\r\n\r\nБез установки библиотек и без подключения к интернету.\r\n\r\nПоддерживается структура PNG, JPEG, GIF, WebP, BMP, классический TIFF и основные EXIF/GPS-поля. Для остальных форматов доступны HEX, поиск строк и сигнатур.\r\n\r\nПроизвольные скрытые/зашифрованные данные нельзя гарантированно обнаружить.";
            // Deferred to Shown so the window is already on screen before the scan starts and can
            // own any error dialog.
            if(!string.IsNullOrEmpty(initial))Shown+=delegate{LoadFile(initial);};
        }
        static void AddTab(TabControl tabs,string title,Control c){var p=new TabPage(title);p.Controls.Add(c);tabs.TabPages.Add(p);}
        void Error(Exception ex){ MessageBox.Show(this,ex.Message,"Image Inspector",MessageBoxButtons.OK,MessageBoxIcon.Exclamation); }
        void LoadFile(string name)
        {
            if(busy)return;busy=true;open.Enabled=save.Enabled=extract.Enabled=false;
            // path is set before the scan, so the hex view and the dialogs use the new file even
            // if the scan fails.
            result=null;path=name;file.Text=name;pos=0;summary.Clear();structure.Clear();metadata.Clear();strings.Clear();findings.Clear();hex.Clear();status.Text="Анализирую файл…";
            var worker=new BackgroundWorker();
            // Runs off the UI thread; an exception thrown by the scan arrives in e.Error instead
            // of ending the program.
            worker.DoWork+=delegate(object sender,DoWorkEventArgs e){e.Result=new Scanner().Run(name);};
            worker.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs e){
                busy=false;open.Enabled=true;
                if(e.Error!=null){status.Text="Не удалось прочитать файл";Error(e.Error);}
                else{result=(Result)e.Result;summary.Text=result.Summary;structure.Text=result.Structure;metadata.Text=result.Metadata;strings.Text=result.Strings;findings.Text=result.Findings;save.Enabled=true;extract.Enabled=result.Tail>=0;status.Text="Готово. Исходный файл не изменён.";}ShowHex();worker.Dispose();};
            worker.RunWorkerAsync();
        }
        void ShowHex()
        {
            if(path==null)return;
            try{byte[] data=new byte[4096];int n;long size;
                // Opens the file read-only for each page; Read may return fewer than 4096 bytes
                // near the end, and n is 0 when pos equals the size.
                using(var s=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read)){size=s.Length;s.Position=pos;n=s.Read(data,0,data.Length);}
                var b=new StringBuilder();b.AppendFormat("Файл: {0:N0} байт; диапазон 0x{1:X} — 0x{2:X} (конец не включён)\r\n\r\n",size,pos,pos+n);
                // Each row has a 12-digit offset, 16 byte slots padded with spaces on a short last
                // row so the text column lines up, then bytes 32–126 as characters and all others
                // as dots.
                for(int off=0;off<n;off+=16){b.AppendFormat("{0:X12}  ",pos+off);for(int i=0;i<16;i++)b.Append(off+i<n?data[off+i].ToString("X2")+" ":"   ");b.Append(" | ");for(int i=0;i<16&&off+i<n;i++)b.Append(data[off+i]<32||data[off+i]>=127?'.':(char)data[off+i]);b.AppendLine();}
                // Writing the offset box back keeps it in step with pos after prev and next.
                hex.Text=b.ToString();offset.Text="0x"+pos.ToString("X");}
            catch(Exception e){hex.Text=e.Message;}
        }
        /// <summary>
        /// Both names are resolved to full paths and compared ignoring case, so a relative or
        /// differently cased spelling of the source path is still caught.
        /// </summary>
        bool IsOriginal(string name){return string.Equals(Path.GetFullPath(name),Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase);}
        void SaveReport()
        {
            if(result==null)return;
            using(var d=new SaveFileDialog{Filter="Текстовый отчёт UTF-8|*.txt",FileName=Path.GetFileName(path)+".report.txt"})
                if(d.ShowDialog()==DialogResult.OK)
                {
                    // The report is the summary followed by the other four sections under headers,
                    // written as UTF-8 with a byte-order mark.
                    try{ if(IsOriginal(d.FileName))throw new IOException("Нельзя перезаписывать исходное изображение.");File.WriteAllText(d.FileName,result.Summary+"\r\n\r\n=== СТРУКТУРА ===\r\n"+result.Structure+"\r\n=== МЕТАДАННЫЕ ===\r\n"+result.Metadata+"\r\n=== ТЕКСТ ===\r\n"+result.Strings+"\r\n=== НАХОДКИ ===\r\n"+result.Findings,new UTF8Encoding(true));status.Text="Отчёт сохранён: "+d.FileName;}catch(Exception ex){Error(ex);}
                }
        }
        void Extract()
        {
            if(result==null||result.Tail<0)return;
            using(var d=new SaveFileDialog{Filter="Двоичные данные|*.bin",FileName=Path.GetFileName(path)+".tail.bin"})
                if(d.ShowDialog()==DialogResult.OK)
                {
                    // Copies every byte from result.Tail to the end of the source; FileMode.Create
                    // truncates an existing target, and the source stays read-only.
                    try{ if(IsOriginal(d.FileName))throw new IOException("Нельзя перезаписывать исходное изображение.");using(var source=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var target=new FileStream(d.FileName,FileMode.Create,FileAccess.Write,FileShare.None)){source.Position=result.Tail;source.CopyTo(target);}status.Text="Данные сохранены: "+d.FileName;}catch(Exception ex){Error(ex);}
                }
        }
    }
    public static class Program
    {
        /// <summary>
        /// Windows Forms dialogs and drag-and-drop need a single-threaded apartment.
        /// </summary>
        [STAThread]public static void Main(string[] args)
        {
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            // The first command-line argument, if present, is loaded once the window is shown.
            Application.Run(new Window(args.Length>0?args[0]:null));
        }
    }
}
