/*
 * Runs Scanner over byte images built by Images and checks each part of its report: summary,
 * structure, metadata, strings and findings, plus the trailing-data offset in Tail. Each theory
 * pairs a file with substrings that must appear after N folds line ends, so the tests fix wording
 * and numbers but not the full layout. Damage cases patch or cut valid images at computed offsets
 * and expect the matching error text with Tail at -1. The last test grows a file past 256 MiB to
 * reach the summary-only path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static ImageInspector.Tests.Images;

namespace ImageInspector.Tests
{
    public class ScannerTests
    {
        /// <summary>
        /// Expected EXIF dump of the block built by Tiff, in either byte order; the PNG, JPEG, WebP
        /// and bare TIFF cases all reuse it because each embeds the same block.
        /// </summary>
        static readonly string[] Exif={"IFD0:\n  Make 0x010F; тип 2; элементов 6: Canon\n","ExifIFD:\n  ISO 0x8827; тип 3; элементов 1: 200\n","InteropIFD:\n  Tag 0x0001; тип 2; элементов 4: R98\n",
            "GPS:\n  LatitudeRef 0x0001; тип 2; элементов 2: N\n  Latitude (DMS) 0x0002; тип 5; элементов 3: 55/1 (55), 45/1 (45), 30/1 (30)\n"};

        [Fact]
        public void OverviewGivesPathSizeFormatTimeAndHash()
        {
            // Fixing the write time makes the modified-time line predictable.
            byte[] png=Png();string path=Save(png);File.SetLastWriteTimeUtc(path,new DateTime(2021,3,4,5,6,7,DateTimeKind.Utc));
            // The hash is computed independently, as uppercase hex with no dashes, to match the
            // report's format.
            string sha;using(var h=SHA256.Create())sha=BitConverter.ToString(h.ComputeHash(png)).Replace("-","");
            // StartsWith because the summary goes on after the hash line.
            Assert.StartsWith("Файл: "+path+"\r\nРазмер: "+png.Length+" байт\r\nФормат по сигнатуре: PNG\r\nИзменён (UTC): 2021-03-04 05:06:07\r\nSHA-256: "+sha+"\r\n",new Scanner().Run(path).Summary);
        }

        public static IEnumerable<object[]> Structures()
        {
            // The 4 bytes of "tail" after IEND must be reported as data after the end of the
            // image.
            yield return new object[]{Cat(Png(),"tail"),new[]{"0x00000000             8 байт  Сигнатура PNG\n","PNG IHDR","PNG IDAT","PNG IEND","             4 байт  Данные после конца изображения"}};
            // The scan data counted is the 8 bytes between SOS and EOI; the stuffed FF 00 and the
            // RST0 marker stay inside it and do not split the scan.
            yield return new object[]{Jpeg(),new[]{"JPEG SOI","JPEG APP1","JPEG COM","JPEG C0","JPEG SOS","            8 байт  JPEG сжатые данные скана","JPEG EOI"}};
            yield return new object[]{Gif(),new[]{"Заголовок и глобальная палитра GIF","GIF расширение FE","GIF расширение FF","GIF кадр","GIF trailer"}};
            // The XMP chunk takes 20 bytes: 4 for the type, 4 for the size, 11 of data and 1 pad
            // byte because the size is odd.
            yield return new object[]{WebP(),new[]{"RIFF WEBP","WebP VP8X","WebP EXIF","            20 байт  WebP XMP "}};
            // Everything after the 14-byte file header, 58 − 14 = 44 bytes, is one block starting
            // at 0x0E.
            yield return new object[]{Bmp(),new[]{"BMP file header","0x0000000E            44 байт  BMP DIB / палитра / пиксели / профили"}};
            yield return new object[]{Tiff(true),new[]{"У TIFF нет общего маркера конца"}};
            yield return new object[]{Cat("plain bytes"),new[]{"Для этого формата нет встроенного структурного анализатора"}};
        }
        [Theory,MemberData(nameof(Structures))]
        public void StructureListsEachFormatsBlocks(byte[] data,string[] blocks)
        {
            string s=N(Scan(data).Structure);
            foreach(var x in blocks)Assert.Contains(x,s);
        }

        public static IEnumerable<object[]> Metadata()
        {
            byte[] text=Encoding.UTF8.GetBytes("compressed words"),name=Encoding.UTF8.GetBytes("Иван Петров");
            yield return new object[]{Png(Chunk("tEXt","Comment\0plain text"),Chunk("zTXt","Title\0",0,Zlib(text)),Chunk("iTXt","Author\0",1,0,"ru\0Автор\0",Zlib(name)),Chunk("eXIf",Tiff(true))),
                Exif.Concat(new[]{"PNG: 2 × 3; глубина 8; тип цвета 2","Comment:\nplain text\n","Title:\ncompressed words\n","Author:\nЯзык: ru\nИмя UTF-8: Автор\nИван Петров\n","little endian"})};
            yield return new object[]{Jpeg(),Exif.Concat(new[]{"JPEG: 32 × 16; точность 8 бит","big endian","(текстовое представление):\njpeg comment"})};
            yield return new object[]{Gif(),new[]{"GIF: 3 × 2","GIF расширение 0xFE:\ngif note!\n","GIF расширение 0xFF:\nNETSCAPE2.0\n"}};
            yield return new object[]{WebP(),Exif.Concat(new[]{"WebP: 640 × 480","WebP XMP:\n<x:xmpmeta>"})};
            yield return new object[]{Bmp(),new[]{"BMP: размер в заголовке 58; пиксели с 0x36; DIB 40 байт\nРазмер: 1 × 1; 24 бит/пиксель"}};
            // With big endian the same EXIF lines are expected, which shows byte order is handled.
            yield return new object[]{Tiff(false),Exif.Concat(new[]{"TIFF/EXIF @0x0; big endian"})};
        }
        [Theory,MemberData(nameof(Metadata))]
        public void MetadataShowsSizeExifAndText(byte[] data,IEnumerable<string> lines)
        {
            string m=N(Scan(data).Metadata);
            foreach(var x in lines)Assert.Contains(x,m);
        }

        [Fact]
        public void StringsFindRunsOfSixOrMoreInEachEncoding()
        {
            // Runs are split by zero bytes; "short" has only 5 characters, below the six-character
            // minimum, so it must not appear.
            string s=N(Scan(Cat("Hello World\0Привет мир\0",Encoding.Unicode.GetBytes("wide text"),0,0,0,Encoding.BigEndianUnicode.GetBytes("big endian"),0,0,"short\0")).Strings);
            foreach(var x in new[]{"UTF-8/ASCII: Hello World\n","UTF-8/ASCII: Привет мир\n","UTF-16LE: wide text\n","UTF-16BE: big endian\n"})Assert.Contains(x,s);
            Assert.DoesNotContain("short",s);
        }

        [Fact]
        public void FindingsReportTrailingDataSignaturesAndZipDirectory()
        {
            // The tEXt chunk puts a PDF signature inside the image, and the ZIP is appended after
            // IEND.
            byte[] png=Png(Chunk("tEXt","Comment\0see %PDF-1.4")),zip=Zip("secret.txt","top secret data");
            var r=Scan(Cat(png,zip));string f=N(r.Findings);
            // Tail is the offset where trailing data starts, which is the PNG's length.
            Assert.Equal(png.Length,r.Tail);
            Assert.DoesNotContain("Неверная CRC",f);
            // The tail message gives the offset in hex without padding, while the signature line
            // below pads it to 8 digits.
            Assert.Contains("ПОСЛЕ КОНЦА ИЗОБРАЖЕНИЯ: "+zip.Length+" байт с 0x"+png.Length.ToString("X")+".",f);
            Assert.Contains("Сигнатура ZIP (также DOCX/XLSX/APK и др.) @0x"+png.Length.ToString("X8")+" ("+png.Length+"); после конца изображения\n",f);
            Assert.Contains("); может быть обычным совпадением",f.Split('\n').Single(l=>l.StartsWith("Сигнатура PDF")));
            Assert.Contains("Прочитан ZIP-каталог (ничего не распаковано):\nsecret.txt | 15 байт | сжато ",f);
            // 200 copies of "MZ" fill the signature list; after its cap note the ZIP directory is
            // still read and listed.
            f=N(Scan(Cat(png,string.Concat(Enumerable.Repeat("MZ",200)),zip)).Findings);
            Assert.Contains("[показаны первые 200 совпадений]\n\nПрочитан ZIP-каталог (ничего не распаковано):\nsecret.txt | ",f);
        }

        /// <summary>
        /// Works on a clone, so the shared source arrays stay intact across cases.
        /// </summary>
        static byte[] Patch(byte[] data,int at,params byte[] with){var c=(byte[])data.Clone();with.CopyTo(c,at);return c;}
        public static IEnumerable<object[]> Damage()
        {
            byte[] png=Png(),jpeg=Jpeg(),gif=Gif(),webp=WebP();
            // IEND takes the last 12 bytes, so Length − 13 is the last byte of IDAT's CRC; IDAT
            // starts at 8 + 25 (IHDR) = 0x21.
            yield return new object[]{Patch(png,png.Length-13,(byte)(png[png.Length-13]^1)),"Неверная CRC PNG IDAT на 0x21\n"};
            // Dropping 14 bytes removes IEND and the last 2 bytes of IDAT's CRC, leaving the IDAT
            // chunk truncated.
            yield return new object[]{png.Take(png.Length-14).ToArray(),"Ошибка/повреждение структуры: Обрезан PNG-блок на 0x21"};
            yield return new object[]{png.Take(png.Length-12).ToArray(),"Не найден IEND"};
            // The header 0x789D gives 30877 % 31 = 1, so the zlib check fails; 0x789C would divide
            // evenly.
            yield return new object[]{Png(Chunk("zTXt","Title\0",0,0x78,0x9D,1,2,3,4,5,6)),"Не удалось декодировать PNG-текст: Неверный zlib-заголовок"};
            yield return new object[]{jpeg.Take(jpeg.Length-2).ToArray(),"Не найден JPEG EOI"};
            // Offset 4 is the APP1 length field; setting it to 1 is below the 2 bytes the length
            // field itself takes.
            yield return new object[]{Patch(jpeg,4,0,1),"Ошибка/повреждение структуры: Некорректная длина JPEG-сегмента"};
            yield return new object[]{Patch(gif,gif.Length-1,0x99),"Ошибка/повреждение структуры: Неизвестный GIF-блок"};
            // Length − 16 is the low byte of the XMP size; a size of 13 plus a pad byte needs 14
            // bytes where only 12 remain.
            yield return new object[]{Patch(webp,webp.Length-16,13),"Ошибка/повреждение структуры: WebP-блок выходит за RIFF"};
            // Offset 2 is the file-size field; 255 no longer matches the 58-byte file.
            yield return new object[]{Patch(Bmp(),2,0xFF),"Противоречивые поля BMP"};
            // Offset 4 is the IFD0 offset; 8 becomes 255, outside the block.
            yield return new object[]{Patch(Tiff(true),4,0xFF),"Ошибка/повреждение структуры: TIFF IFD за границами блока"};
        }
        [Theory,MemberData(nameof(Damage))]
        public void DamageIsReported(byte[] data,string expected)
        {
            var r=Scan(data);
            Assert.Contains(expected,N(r.Findings+r.Metadata));
            Assert.Equal(-1,r.Tail);
        }

        [Fact]
        public void FileOver256MiBGetsSizeAndHashOnly()
        {
            string path=Save(new byte[0]);
            try
            {
                // Extends the empty file to one byte over 256 MiB; the summary keeps only path,
                // grouped size and hash plus the size-limit note.
                using(var f=File.OpenWrite(path))f.SetLength(256L*1024*1024+1);
                Assert.Equal("Файл: "+path+"\r\nРазмер: "+(256L*1024*1024+1).ToString("N0")+" байт\r\nSHA-256: DA6CE8755151ACD05195DB67EBCE3EE0FB5F4012E71E821CC5750F3304EAF41E\r\n\r\nСтруктурный анализ ограничен файлами до 256 МиБ. Все байты этого файла доступны на вкладке HEX.",new Scanner().Run(path).Summary);
            }
            finally{File.Delete(path);}
        }
    }
}
