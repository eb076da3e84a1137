/*
 * Reads one image file into memory and reports its container structure, its metadata, any bytes
 * that follow the image's end marker, and embedded signatures and strings. Run hashes the file,
 * loads it, and chooses one format parser by the leading magic bytes. That parser writes to the
 * shared structure, meta and findings builders and sets end when it reaches the format's
 * terminator. Run then uses end to report trailing data, scans for signatures and a ZIP central
 * directory, and extracts strings. Every parser works on the shared buffer b through
 * bounds-checked readers, so a truncated field throws InvalidDataException, which Run records as a
 * finding.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
namespace ImageInspector {
 /// <summary>
 /// Each Run call fills the fields below, and Run copies their text into the Result it returns.
 /// </summary>
 public sealed class Scanner {
  byte[] b; StringBuilder structure=new StringBuilder(), meta=new StringBuilder(), findings=new StringBuilder();
  /// <summary>
  /// blocks is one loop counter shared by the PNG, JPEG, GIF and WebP loops, each capped at 100000.
  /// visited holds absolute IFD offsets to stop cycles. end stays -1 unless a parser finds where
  /// the image ends.
  /// </summary>
  int blocks; HashSet<int> visited=new HashSet<int>(); long end=-1;
  /// <summary>
  /// Compares n with Length-p instead of p+n, so large values cannot overflow. For example, p=10,
  /// n=5 with a 12-byte buffer gives 5&lt;=2, which is false.
  /// </summary>
  bool Has(long p,long n){return p>=0&&n>=0&&p<=b.LongLength&&n<=b.LongLength-p;}
  /// <summary>
  /// When le is true the low byte comes first. For bytes 0x01 0x02 it returns 0x0201 in
  /// little-endian order and 0x0102 in big-endian order.
  /// </summary>
  int U16(int p,bool le){ if(!Has(p,2))throw new InvalidDataException("Поле за пределами файла"); return le?b[p]|(b[p+1]<<8):(b[p]<<8)|b[p+1];}
  uint U32(int p,bool le){ if(!Has(p,4))throw new InvalidDataException("Поле за пределами файла"); return le?(uint)(b[p]|(b[p+1]<<8)|(b[p+2]<<16)|(b[p+3]<<24)):((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3];}
  string ASCII(int p,int n){return Encoding.ASCII.GetString(b,p,n);}
  /// <summary>
  /// Returns false rather than throwing when the signature would run past the end of the buffer, so
  /// magic-byte probes are safe on tiny files.
  /// </summary>
  bool At(int p,params byte[] sig){ if(!Has(p,sig.Length))return false; for(int c=0;c<sig.Length;c++)if(b[p+c]!=sig[c])return false; return true;}
  /// <summary>
  /// Each structure line shows the offset in hex, the byte length and a label.
  /// </summary>
  void Block(int p,long n,string name){ structure.AppendFormat("0x{0:X8}  {1,12:N0} байт  {2}\r\n",p,n,name);}
  /// <summary>
  /// Shows at most 16 KiB of a field as UTF-8. NULs become a visible \0, and a notice is added when
  /// the text is cut short.
  /// </summary>
  string Text(int p,int n){ int c=Math.Min(n,16*1024); return Encoding.UTF8.GetString(b,p,c).Replace("\0","\\0")+(n>c?"\r\n[показаны первые 16 КиБ; всё содержимое доступно в HEX]":"");}
  /// <summary>
  /// Hashes the stream before loading it, so oversized files still get a SHA-256. Files over 256
  /// MiB return only a summary. Read may return fewer bytes than asked, so the loop repeats until
  /// the buffer is full or the stream ends.
  /// </summary>
  public Result Run(string path){ var r=new Result{Path=path}; var info=new FileInfo(path); string sha; using(var fs=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.Read)){ using(var sh=SHA256.Create())sha=BitConverter.ToString(sh.ComputeHash(fs)).Replace("-",""); fs.Position=0; if(fs.Length>256L*1024*1024){ r.Summary="Файл: "+path+"\r\nРазмер: "+fs.Length.ToString("N0")+" байт\r\nSHA-256: "+sha+"\r\n\r\nСтруктурный анализ ограничен файлами до 256 МиБ. Все байты этого файла доступны на вкладке HEX."; return r;} b=new byte[fs.Length]; int t=0,w; while(t<b.Length&&(w=fs.Read(b,t,b.Length-t))>0)t+=w; if(t!=b.Length)throw new IOException("Не удалось прочитать весь файл");}
   string fmt="Неизвестный формат";
   // A parser that throws keeps what it has already written. The error becomes a finding, and the
   // later steps still run.
   try{
    // Checks are tried in order and the first match wins, so each file gets at most one structural
    // parser. TIFF sets no end, because it has no terminator.
    if(At(0,0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A)){fmt="PNG";PNG();}
    else if(At(0,0xFF,0xD8)){fmt="JPEG";JPEG();}
    else if(Has(0,6)&&(ASCII(0,6)=="GIF87a"||ASCII(0,6)=="GIF89a")){fmt="GIF";GIF();}
    else if(Has(0,12)&&ASCII(0,4)=="RIFF"&&ASCII(8,4)=="WEBP"){fmt="WebP";WEBP();}
    else if(At(0,(byte)'B',(byte)'M')){fmt="BMP";BMP();}
    else if(At(0,(byte)'I',(byte)'I',42,0)||At(0,(byte)'M',(byte)'M',0,42)){fmt="TIFF";TIFF(0,b.Length);structure.AppendLine("У TIFF нет общего маркера конца: дополнительные байты нельзя надёжно отделить от данных изображения.");}
    else structure.AppendLine("Для этого формата нет встроенного структурного анализатора. Доступны строки, сигнатуры и все байты в HEX.");
   }catch(Exception ex){findings.AppendLine("Ошибка/повреждение структуры: "+ex.Message);}
   // Trailing data is reported only when a parser set end strictly inside the file. An end equal
   // to the file length means nothing follows the image.
   if(end>=0&&end<b.LongLength){ r.Tail=end; findings.AppendFormat("ПОСЛЕ КОНЦА ИЗОБРАЖЕНИЯ: {0:N0} байт с 0x{1:X}. Можно сохранить отдельным файлом. Это могут быть служебные данные, мусор или вложение.\r\n",b.LongLength-end,end); Block((int)end,b.LongLength-end,"Данные после конца изображения");}
   // Runs after the format parser because it labels matches relative to end.
   Signatures();
   r.Summary="Файл: "+path+"\r\nРазмер: "+b.LongLength.ToString("N0")+" байт\r\nФормат по сигнатуре: "+fmt+"\r\nИзменён (UTC): "+info.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss")+"\r\nSHA-256: "+sha+"\r\n\r\nПрограмма читает структуру контейнера и метаданные, ищет текст и сигнатуры вложений. Совпадение сигнатуры само по себе не доказывает наличие вложенного файла.\r\n\r\nНет универсального способа найти все скрытые данные. Стеганография в пикселях, зашифрованные данные, удалённые метаданные и NTFS-потоки этим анализом не раскрываются. Отсутствие находок не означает отсутствие скрытой информации.\r\n\r\nHEX показывает любые байты файла без сокращения, страницами по 4096 байт. Текстовые представления имеют указанные ограничения. Программа не исполняет вложения и не изменяет исходник.";
   // An empty builder is replaced by an explanatory message rather than returned blank.
   r.Structure=structure.ToString(); r.Metadata=meta.Length==0?"Поддерживаемые метаданные не найдены. Служебные поля и неизвестные блоки можно изучить в структуре и HEX.":meta.ToString(); r.Strings=FindStrings(); r.Findings=findings.Length==0?"Дополнительные признаки не найдены. Это не исключает скрытых данных.":findings.ToString(); return r; }
  /// <summary>
  /// Each PNG chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC. That
  /// makes 12 bytes of overhead, hence l+12. The CRC is the standard reflected CRC-32, computed
  /// over the type and data but not the length. Reaching IEND sets end just past its CRC. Running
  /// out of chunks or hitting the block cap reports a missing IEND.
  /// </summary>
  void PNG(){ Block(0,8,"Сигнатура PNG"); int p=8; while(Has(p,12)&&blocks++<100000){ uint n=U32(p,false); if(!Has(p+8,n+4L))throw new InvalidDataException("Обрезан PNG-блок на 0x"+p.ToString("X")); string type=ASCII(p+4,4); int d=p+8,l=(int)n; Block(p,l+12,"PNG "+type); uint crc=0xFFFFFFFFu; for(int i=p+4;i<d+l;i++){crc^=b[i];for(int k=0;k<8;k++)crc=(crc&1)!=0?(crc>>1)^0xEDB88320u:(crc>>1);} if((crc^0xFFFFFFFFu)!=U32(d+l,false))findings.AppendLine("Неверная CRC PNG "+type+" на 0x"+p.ToString("X")); if(type=="IHDR"&&l>=13)meta.AppendFormat("PNG: {0} × {1}; глубина {2}; тип цвета {3}\r\n",U32(d,false),U32(d+4,false),b[d+8],b[d+9]); if(type=="tEXt"||type=="iTXt"||type=="zTXt")PNGText(type,d,l); if(type=="iCCP")meta.AppendLine(type+": сжатый цветовой профиль, "+l+" байт; байты доступны в HEX."); if(type=="eXIf")TIFF(d,l); p+=l+12; if(type=="IEND") {end=p;return;} } findings.AppendLine("Не найден IEND либо достигнут предел 100000 блоков.");}
  /// <summary>
  /// Text chunks begin with a NUL-terminated Latin-1 (code page 28591) keyword. zTXt then needs
  /// compression method 0. iTXt has a compression flag of 0 or 1, method 0, and NUL-terminated
  /// language and translated-keyword fields, and its text is UTF-8.
  /// </summary>
  void PNGText(string type,int d,int n){try{int e=d+n,k=d;while(k<e&&b[k]!=0)k++;if(k==e)throw new InvalidDataException("Нет разделителя имени PNG-поля");string key=Encoding.GetEncoding(28591).GetString(b,d,k-d);k++;meta.AppendLine(type+" @0x"+d.ToString("X")+"; "+key+":");bool z=false;Encoding enc=Encoding.GetEncoding(28591);if(type=="zTXt"){if(k>=e||b[k++]!=0)throw new InvalidDataException("Метод сжатия zTXt");z=true;}if(type=="iTXt"){if(k+2>e)throw new InvalidDataException("Обрезан iTXt");int comp=b[k++],method=b[k++];if(comp>1||method!=0)throw new InvalidDataException("Метод сжатия iTXt");z=comp==1;enc=Encoding.UTF8;for(int x=0;x<2;x++){int u=k;while(k<e&&b[k]!=0)k++;if(k==e)throw new InvalidDataException("Обрезан iTXt");meta.AppendLine((x==0?"Язык: ":"Имя UTF-8: ")+Encoding.UTF8.GetString(b,u,k-u));k++;}}
    // Uncompressed text is shown up to 16 KiB. Compressed text must carry a zlib header with
    // method 8, a check value divisible by 31 and no preset dictionary. The 2 header bytes and the
    // 4-byte Adler-32 trailer are stripped so DeflateStream sees raw deflate, and output stops at
    // 64 KiB.
    if(!z)meta.AppendLine(enc.GetString(b,k,Math.Min(e-k,16384))+(e-k>16384?" [первые 16 КиБ]":""));
    else{if(e-k<6||(b[k]&15)!=8||(((b[k]<<8)+b[k+1])%31)!=0||((b[k+1]&32)!=0))throw new InvalidDataException("Неверный zlib-заголовок");using(var ms=new MemoryStream(b,k+2,e-k-6,false))using(var def=new DeflateStream(ms,CompressionMode.Decompress))using(var o=new MemoryStream()){var chunk=new byte[4096];int r;bool limited=false;while((r=def.Read(chunk,0,chunk.Length))>0){int take=(int)Math.Min(r,64L*1024-o.Length);o.Write(chunk,0,take);if(take<r||o.Length==64L*1024){limited=true;break;}}meta.AppendLine(enc.GetString(o.ToArray())+(limited?" [распаковка ограничена 64 КиБ]":""));}}
    // The catch keeps a bad text chunk from stopping the PNG chunk walk. The error is written into
    // the metadata instead.
    meta.AppendLine();
   }catch(Exception ex){meta.AppendLine("Не удалось декодировать PNG-текст: "+ex.Message+"; исходные байты доступны в HEX.");}
  }
  /// <summary>
  /// Any run of 0xFF fill bytes is skipped before the marker code. SOI, TEM and RST0–7 carry no
  /// length. Every other segment's length counts its own 2 bytes, so a length below 2 is rejected.
  /// The SOF check leaves out C4, C8 and CC, and such frame headers hold precision, then height,
  /// then width. After SOS, the entropy-coded data runs until an 0xFF followed by a byte that is
  /// neither 00 stuffing nor an RST marker.
  /// </summary>
  void JPEG(){ int p=2; Block(0,2,"JPEG SOI"); while(p<b.Length&&blocks++<100000){ if(b[p]!=0xFF)throw new InvalidDataException("Ожидался маркер JPEG на 0x"+p.ToString("X")); int s=p; while(p<b.Length&&b[p]==0xFF)p++; if(p>=b.Length)break; int m=b[p++]; if(m==0xD9){Block(s,p-s,"JPEG EOI");end=p;return;} if(m==0xD8||m==1||(m>=0xD0&&m<=0xD7))Block(s,p-s,"JPEG маркер "+m.ToString("X2")); else {int len=U16(p,false); if(len<2||!Has(p,len))throw new InvalidDataException("Некорректная длина JPEG-сегмента"); int d=p+2,l=len-2; Block(s,p+len-s,"JPEG "+(m>=0xE0&&m<=0xEF?"APP"+(m-0xE0):m==0xFE?"COM":m==0xDA?"SOS":m.ToString("X2"))); if(m==0xE1&&l>=6&&ASCII(d,6)=="Exif\0\0")TIFF(d+6,l-6); else if(m==0xFE||(m>=0xE0&&m<=0xEF))meta.AppendLine("JPEG "+m.ToString("X2")+" @0x"+d.ToString("X")+" (текстовое представление):\r\n"+Text(d,l)+"\r\n"); if((m>=0xC0&&m<=0xC3)||(m>=0xC5&&m<=0xC7)||(m>=0xC9&&m<=0xCB)||(m>=0xCD&&m<=0xCF))if(l>=6)meta.AppendFormat("JPEG: {0} × {1}; точность {2} бит\r\n",U16(d+3,false),U16(d+1,false),b[d]); p+=len; if(m==0xDA){int st=p; while(p<b.Length){if(b[p]!=0xFF){p++;continue;} int q=p+1;while(q<b.Length&&b[q]==0xFF)q++;if(q>=b.Length){p=q;break;} int code=b[q]; if(code!=0&&(code<0xD0||code>0xD7))break; p=q+1;}Block(st,p-st,"JPEG сжатые данные скана");}}}
   // Reached only when the loop ends without seeing EOI.
   findings.AppendLine("Не найден JPEG EOI либо достигнут предел блоков.");}
  /// <summary>
  /// Width and height are little-endian at offsets 6 and 8. If bit 7 of the packed byte at 10 is
  /// set, a global palette of 3·2^(N+1) bytes follows; N=7 gives 768. Image descriptors are 9 bytes
  /// with their own palette flag, plus one LZW code-size byte. Comment (FE), application (FF) and
  /// plain-text (01) extensions are shown as text.
  /// </summary>
  void GIF(){ if(!Has(0,13))throw new InvalidDataException("Обрезан GIF"); meta.AppendFormat("GIF: {0} × {1}\r\n",U16(6,true),U16(8,true)); int p=13; if((b[10]&0x80)!=0)p+=3*(1<<((b[10]&7)+1));if(!Has(0,p))throw new InvalidDataException("Обрезана палитра GIF");Block(0,p,"Заголовок и глобальная палитра GIF"); while(Has(p,1)&&blocks++<100000){int s=p;int t=b[p++]; if(t==0x3B){Block(s,1,"GIF trailer");end=p;return;} if(t==0x2C){if(!Has(p,9))throw new InvalidDataException("Обрезан кадр GIF");int pk=b[p+8];p+=9;if((pk&0x80)!=0)p+=3*(1<<((pk&7)+1));if(!Has(p,1))throw new InvalidDataException("Обрезана палитра/код GIF");p+=1;SubBlocks(ref p,false);Block(s,p-s,"GIF кадр");} else if(t==0x21){if(!Has(p,1))throw new InvalidDataException("Обрезано расширение GIF");int label=b[p++];if(label==0xFE||label==0xFF||label==1)meta.AppendLine("GIF расширение 0x"+label.ToString("X2")+":");SubBlocks(ref p,label==0xFE||label==0xFF||label==1);Block(s,p-s,"GIF расширение "+label.ToString("X2"));} else throw new InvalidDataException("Неизвестный GIF-блок");} findings.AppendLine("Не найден конец GIF либо достигнут предел блоков.");}
  /// <summary>
  /// Sub-blocks are length-prefixed and end at a zero length byte. Display stops once about 16 KiB
  /// has been shown, but parsing continues to the terminator.
  /// </summary>
  void SubBlocks(ref int p,bool show){int count=0;while(Has(p,1)){int n=b[p++]; if(n==0)return;if(!Has(p,n))throw new InvalidDataException("Обрезан GIF-подблок"); if(show&&count<16384){meta.AppendLine(Text(p,n));count+=n;}p+=n;} throw new InvalidDataException("Нет терминатора GIF-подблоков");}
  /// <summary>
  /// The RIFF size field leaves out the 8-byte RIFF header, so total is size+8. Chunks are padded
  /// to even length, so a 5-byte chunk advances 8+6 bytes. VP8X stores width-1 and height-1 as
  /// 24-bit little-endian values at offsets 4 and 7.
  /// </summary>
  void WEBP(){ long total=U32(4,true)+8L; if(total<12||!Has(0,total))throw new InvalidDataException("Неверная длина RIFF"); Block(0,12,"RIFF WEBP"); int p=12; while(p<total&&blocks++<100000){ if(p+8>total)throw new InvalidDataException("Обрезан заголовок WebP-блока"); int l=checked((int)U32(p+4,true)); int d=p+8; long next=(long)d+l+(l&1); if(next>total)throw new InvalidDataException("WebP-блок выходит за RIFF"); string type=ASCII(p,4); Block(p,next-p,"WebP "+type); if(type=="EXIF"){if(l>=6&&ASCII(d,6)=="Exif\0\0")TIFF(d+6,l-6);else TIFF(d,l);} if(type=="XMP ")meta.AppendLine("WebP XMP:\r\n"+Text(d,l)); if(type=="VP8X"&&l>=10)meta.AppendFormat("WebP: {0} × {1}\r\n",1+b[d+4]+(b[d+5]<<8)+(b[d+6]<<16),1+b[d+7]+(b[d+8]<<8)+(b[d+9]<<16));p=(int)next;} if(p==total)end=total;else findings.AppendLine("Достигнут предел WebP-блоков");}
  /// <summary>
  /// The image end is taken from the header's file-size field, and only when it is at least 14,
  /// fits in the file and is not below the pixel offset. A 12-byte DIB is the old core header with
  /// 16-bit dimensions.
  /// </summary>
  void BMP(){ if(!Has(0,26))throw new InvalidDataException("Обрезан BMP"); uint size=U32(2,true),pixels=U32(10,true),dib=U32(14,true); Block(0,14,"BMP file header"); meta.AppendFormat("BMP: размер в заголовке {0}; пиксели с 0x{1:X}; DIB {2} байт\r\n",size,pixels,dib); if(dib==12)meta.AppendFormat("Размер: {0} × {1}\r\n",U16(18,true),U16(20,true)); else if(dib>=40&&Has(0,54))meta.AppendFormat("Размер: {0} × {1}; {2} бит/пиксель\r\n",(int)U32(18,true),(int)U32(22,true),U16(28,true)); if(size>=14&&size<=b.LongLength&&pixels<=size){Block(14,size-14,"BMP DIB / палитра / пиксели / профили");end=size;findings.AppendLine("Граница BMP взята из заголовка bfSize; поле может быть ошибочным.");} else findings.AppendLine("Противоречивые поля BMP; граница дополнительных данных не определена.");}
  /// <summary>
  /// Any tag not listed falls back to the generic label "Tag".
  /// </summary>
  static string Tag(int t){switch(t){case 256:return"ImageWidth";case 257:return"ImageHeight";case 270:return"ImageDescription";case 271:return"Make";case 272:return"Model";case 274:return"Orientation";case 305:return"Software";case 306:return"DateTime";case 315:return"Artist";case 33432:return"Copyright";case 33434:return"ExposureTime";case 33437:return"FNumber";case 34665:return"ExifIFD";case 34853:return"GPSInfo";case 34855:return"ISO";case 36867:return"DateTimeOriginal";case 37500:return"MakerNote";case 37510:return"UserComment";case 40962:return"PixelXDimension";case 40963:return"PixelYDimension";case 40965:return"InteropIFD";case 42036:return"LensModel";case 513:return"ThumbnailOffset";case 514:return"ThumbnailLength";default:return"Tag";}}
  /// <summary>
  /// The byte-order mark selects little or big endian for every later read in this TIFF block.
  /// Clearing visited makes cycle detection apply to each EXIF or TIFF block separately.
  /// </summary>
  void TIFF(int start,int length){ if(length<8||!Has(start,length))throw new InvalidDataException("Обрезан TIFF/EXIF"); bool le=At(start,(byte)'I',(byte)'I'); if(!le&&!At(start,(byte)'M',(byte)'M'))throw new InvalidDataException("Неизвестный порядок байтов TIFF"); if(U16(start+2,le)!=42){meta.AppendLine("TIFF: неподдерживаемая версия (включая BigTIFF).");return;} meta.AppendLine("\r\nTIFF/EXIF @0x"+start.ToString("X")+"; "+(le?"little endian":"big endian")); visited.Clear(); IFD(start,length,U32(start+4,le),le,"IFD0",0); }
  /// <summary>
  /// Offsets are relative to start. Recursion stops at depth 8 or after 256 directories. Each entry
  /// is 12 bytes: tag, type, count and a 4-byte value or offset. Type sizes give the byte length.
  /// If that length is at most 4, the value is stored inline and val points at the entry's own
  /// value field. For example, 3 SHORTs make 6 bytes, so the field holds an offset instead.
  /// </summary>
  void IFD(int start,int length,uint offset,bool le,string label,int depth){ if(offset==0)return; if(depth>8||visited.Count>=256){meta.AppendLine("[предел глубины/числа TIFF-каталогов]");return;} if(offset>(uint)(length-2))throw new InvalidDataException("TIFF IFD за границами блока"); int o=start+(int)offset; if(!visited.Add(o)){meta.AppendLine("[повторная ссылка TIFF IFD]");return;} int n=U16(o,le); if(n>4096){meta.AppendLine("[слишком много TIFF-полей]");return;} if(offset+2+n*12+4>length)throw new InvalidDataException("Обрезан каталог TIFF"); meta.AppendLine(label+":"); for(int i=0;i<n;i++){int e=o+2+i*12;int tag=U16(e,le),type=U16(e+2,le);uint count=U32(e+4,le);int size=type==1||type==2||type==6||type==7?1:type==3||type==8?2:type==4||type==9||type==11||type==13?4:type==5||type==10||type==12?8:0;long bytes=(long)count*size;uint val=bytes<=4?(uint)(e+8-start):U32(e+8,le);string name= label=="GPS"?GPSName(tag):Tag(tag);meta.AppendFormat("  {0} 0x{1:X4}; тип {2}; элементов {3}: ",name,tag,type,count); if(size==0||val>(uint)length||bytes>length-val){meta.AppendLine("[неподдерживаемый тип или неверное смещение]");continue;}
   // ASCII values drop trailing NULs. Other types print up to 32 elements. Signed types 9 and 10
   // are cast through int. Rationals print numerator/denominator, plus the quotient when the
   // denominator is nonzero.
   int v=start+(int)val; if(type==2){int t=(int)bytes;while(t>0&&b[v+t-1]==0)t--;meta.AppendLine(Text(v,t));} else {int n2=(int)Math.Min(count,32);for(int k=0;k<n2;k++){int q=v+k*size;if(k>0)meta.Append(", ");if(type==3)meta.Append(U16(q,le));else if(type==4||type==13)meta.Append(U32(q,le));else if(type==9)meta.Append((int)U32(q,le));else if(type==5||type==10){long num=type==10?(long)(int)U32(q,le):U32(q,le),den=type==10?(long)(int)U32(q+4,le):U32(q+4,le);meta.Append(num+"/"+den+(den!=0?" ("+(num/(double)den).ToString("G8",CultureInfo.InvariantCulture)+")":""));}else meta.Append(BitConverter.ToString(b,q,size));} if(count>32)meta.Append(" … [первые 32 элемента; остальное в HEX]");meta.AppendLine();}
   // Exif, GPS and Interop pointers are followed only when they are a single LONG. The GPS
   // directory is labelled "GPS" so its tags use GPSName. After the entries, the 4-byte next-IFD
   // offset is followed, and zero ends the chain.
   if((tag==34665||tag==34853||tag==40965) && type==4 && count==1)IFD(start,length,U32(v,le),le,tag==34853?"GPS":Tag(tag),depth+1);
  } IFD(start,length,U32(o+2+n*12,le),le,label+" next",depth+1);}
  static string GPSName(int t){switch(t){case 0:return"GPSVersion";case 1:return"LatitudeRef";case 2:return"Latitude (DMS)";case 3:return"LongitudeRef";case 4:return"Longitude (DMS)";case 5:return"AltitudeRef";case 6:return"Altitude";case 7:return"GPSTime";case 29:return"GPSDate";default:return"GPS tag";}}
  /// <summary>
  /// Offset 0 is skipped because it is the file's own signature. Comparing the first byte before
  /// calling At keeps the scan cheap. Matches at or after end are labelled as trailing data, and
  /// output stops after 200 matches.
  /// </summary>
  void Signatures(){ var sigs=new[]{new byte[]{80,75,3,4},new byte[]{82,97,114,33,26,7},new byte[]{55,122,188,175,39,28},new byte[]{37,80,68,70,45},new byte[]{137,80,78,71,13,10,26,10},new byte[]{255,216,255},new byte[]{71,73,70,56},new byte[]{77,90}}; var names=new[]{"ZIP (также DOCX/XLSX/APK и др.)","RAR","7z","PDF","PNG","JPEG","GIF","MZ / возможный EXE"}; int c=0; for(int i=0;i<b.Length&&c<200;i++)for(int j=0;j<sigs.Length;j++) if(b[i]==sigs[j][0]&&At(i,sigs[j])&&i!=0){findings.AppendFormat("Сигнатура {0} @0x{1:X8} ({1}); {2}\r\n",names[j],i,end>=0&&i>=end?"после конца изображения":"может быть обычным совпадением / превью / частью контейнера");if(++c>=200){findings.AppendLine("[показаны первые 200 совпадений]");break;}}
   try{ // central directory can be read without extracting file data
    // Searches backward for the end-of-central-directory record. That record is 22 bytes plus a
    // comment of at most 65535 bytes, hence the 65557-byte window. A record counts only when its
    // comment reaches exactly to the end of the file. Subtracting the directory size and offset
    // from its position gives where the archive starts, so ZIP data appended after an image can be
    // read. With no match, start stays 0.
    var start=0;for(int i=b.Length-22;i>=Math.Max(0,b.Length-65557);i--)if(At(i,0x50,0x4B,0x05,0x06)){int comment=U16(i+20,true);if(i+22+comment==b.Length){int count=U16(i+10,true);uint size=U32(i+12,true),cd=U32(i+16,true);if(count>10000){findings.AppendLine("ZIP: более 10000 записей / ZIP64; каталог не загружен.");return;}long p=i-size-cd;if(p<0||p>i)break;start=(int)p;break;}}
    // Only entry names and sizes are listed, at most 1000. Parse failures of the
    // InvalidDataException and IOException kind are ignored silently.
    using(var archive=new ZipArchive(new MemoryStream(b,start,b.Length-start,false),ZipArchiveMode.Read)){findings.AppendLine("\r\nПрочитан ZIP-каталог (ничего не распаковано):");int n=0;foreach(var x in archive.Entries){findings.AppendLine(x.FullName+" | "+x.Length+" байт | сжато "+x.CompressedLength);if(++n>=1000){findings.AppendLine("[первые 1000 записей]");break;}}}
   }catch(InvalidDataException){}catch(IOException){}catch(ArgumentException){findings.AppendLine("ZIP-каталог содержит недопустимые поля/имена.");}catch(NotSupportedException){findings.AppendLine("Неподдерживаемый вариант ZIP.");}
  }
  /// <summary>
  /// Scans for runs of at least 6 printable ASCII characters or well-formed UTF-8 characters.
  /// Overlong forms, surrogates and code points above U+10FFFF are rejected, as are DEL and C1
  /// controls. Setting p=q resumes after the run, and the loop's p++ then skips the byte that ended
  /// it.
  /// </summary>
  string FindStrings(){var sb=new StringBuilder("Текстовые последовательности от 6 символов: ASCII, UTF-8, UTF-16LE/BE. Это эвристика: случайный текст в сжатых данных возможен. Предел: 2000 строк, 512 символов на строку.\r\n\r\n");int lines=0;for(int p=0;p<b.Length&&lines<2000;p++){var chars=new StringBuilder();int count=0,q=p;while(q<b.Length){int len=0,cp=0,x=b[q];if(x>=32&&x<=126){len=1;cp=x;}else if(x>=0xC2&&x<=0xDF&&Has(q,2)&&(b[q+1]&0xC0)==0x80){len=2;cp=(x&31)<<6|(b[q+1]&63);}else if(x>=0xE0&&x<=0xEF&&Has(q,3)&&(b[q+1]&0xC0)==0x80&&(b[q+2]&0xC0)==0x80){cp=(x&15)<<12|(b[q+1]&63)<<6|(b[q+2]&63);if(cp>=0x800&&(cp<0xD800||cp>0xDFFF))len=3;}else if(x>=0xF0&&x<=0xF4&&Has(q,4)&&(b[q+1]&0xC0)==0x80&&(b[q+2]&0xC0)==0x80&&(b[q+3]&0xC0)==0x80){cp=(x&7)<<18|(b[q+1]&63)<<12|(b[q+2]&63)<<6|(b[q+3]&63);if(cp>=0x10000&&cp<=0x10FFFF)len=4;}if(len==0||cp==0x7F||cp>=0x80&&cp<0xA0)break;if(count<512)chars.Append(char.ConvertFromUtf32(cp));count++;q+=len;}if(count>=6){sb.AppendFormat("0x{0:X8} UTF-8/ASCII: {1}{2}\r\n",p,chars,count>512?" …":"");lines++;}p=q;}
   // Four passes cover little- and big-endian order at even and odd alignment. Accepted characters
   // are printable ASCII and U+00A0 through U+052F. All passes share the 2000-line cap with the
   // UTF-8 scan.
   for(int le=0;le<2&&lines<2000;le++)for(int start=0;start<2&&lines<2000;start++)for(int p=start;p+1<b.Length&&lines<2000;p+=2){int o=p,count=0;var sb2=new StringBuilder();while(p+1<b.Length){int cp=le==0?b[p]|(b[p+1]<<8):(b[p]<<8)|b[p+1];if((cp<32||cp>126)&&(cp<160||cp>0x52F))break;if(count<512)sb2.Append((char)cp);count++;p+=2;} if(count>=6){sb.AppendFormat("0x{0:X8} UTF-16{1}: {2}{3}\r\n",o,le==0?"LE":"BE",sb2,count>512?" …":"");lines++;}}
   if(lines>=2000)sb.AppendLine("[достигнут предел 2000 строк; все байты доступны в HEX]");return sb.ToString();}
}
}
