using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ImageInspector.Tests
{
    /// <summary>Small image files built byte by byte for the tests.</summary>
    static class Images
    {
        /// <summary>Joins byte arrays, single bytes (int) and strings (UTF-8).</summary>
        public static byte[] Cat(params object[] parts)
        {
            var m=new MemoryStream();
            foreach(var p in parts){var a=p as byte[]??(p is string s?Encoding.UTF8.GetBytes(s):new[]{(byte)(int)p});m.Write(a,0,a.Length);}
            return m.ToArray();
        }
        public static byte[] U16(int v,bool le){return le?new[]{(byte)v,(byte)(v>>8)}:new[]{(byte)(v>>8),(byte)v};}
        public static byte[] U32(uint v,bool le){return le?new[]{(byte)v,(byte)(v>>8),(byte)(v>>16),(byte)(v>>24)}:new[]{(byte)(v>>24),(byte)(v>>16),(byte)(v>>8),(byte)v};}
        /// <summary>Folds the report's line ends: Mono's AppendLine writes \n beside the explicit \r\n.</summary>
        public static string N(string s){return s.Replace("\r\n","\n");}
        public static string Save(byte[] data)
        {
            string path=Path.Combine(Path.GetTempPath(),"ii-"+Guid.NewGuid().ToString("N")+".img");
            File.WriteAllBytes(path,data);return path;
        }
        public static Result Scan(byte[] data){return new Scanner().Run(Save(data));}

        public static byte[] Chunk(string type,params object[] data)
        {
            byte[] body=Cat(type,Cat(data));uint crc=0xFFFFFFFFu;
            foreach(byte x in body){crc^=x;for(int k=0;k<8;k++)crc=(crc&1)!=0?(crc>>1)^0xEDB88320u:crc>>1;}
            return Cat(U32((uint)body.Length-4,false),body,U32(~crc,false));
        }
        /// <summary>A 2 × 3 RGB PNG with the given chunks between IHDR and IDAT.</summary>
        public static byte[] Png(params object[] chunks)
        {
            return Cat(new byte[]{0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A},Chunk("IHDR",U32(2,false),U32(3,false),8,2,0,0,0),Cat(chunks),Chunk("IDAT",Zlib(new byte[21])),Chunk("IEND"));
        }
        public static byte[] Zlib(byte[] data)
        {
            var m=new MemoryStream();m.WriteByte(0x78);m.WriteByte(0x9C);
            using(var d=new DeflateStream(m,CompressionMode.Compress,true))d.Write(data,0,data.Length);
            uint a=1,b=0;foreach(byte x in data){a=(a+x)%65521;b=(b+a)%65521;}
            return Cat(m.ToArray(),U32(b<<16|a,false));
        }
        public static byte[] Zip(string name,string text)
        {
            var m=new MemoryStream();
            using(var z=new ZipArchive(m,ZipArchiveMode.Create,true))using(var w=new StreamWriter(z.CreateEntry(name).Open()))w.Write(text);
            return m.ToArray();
        }

        static byte[] Entry(bool le,int tag,int type,uint count,byte[] value){return Cat(U16(tag,le),U16(type,le),U32(count,le),value,new byte[4-value.Length]);}
        /// <summary>
        /// A TIFF block: IFD0 with Make, ExifIFD (ISO and InteropIFD with its index) and GPSInfo
        /// (LatitudeRef and a three-rational Latitude), laid out at fixed offsets.
        /// </summary>
        public static byte[] Tiff(bool le)
        {
            return Cat(le?"II":"MM",U16(42,le),U32(8,le),
                U16(3,le),Entry(le,271,2,6,U32(50,le)),Entry(le,34665,4,1,U32(56,le)),Entry(le,34853,4,1,U32(104,le)),U32(0,le),"Canon\0",
                U16(2,le),Entry(le,34855,3,1,U16(200,le)),Entry(le,40965,4,1,U32(86,le)),U32(0,le),
                U16(1,le),Entry(le,1,2,4,Cat("R98\0")),U32(0,le),
                U16(2,le),Entry(le,1,2,2,Cat("N\0")),Entry(le,2,5,3,U32(134,le)),U32(0,le),
                U32(55,le),U32(1,le),U32(45,le),U32(1,le),U32(30,le),U32(1,le));
        }

        static byte[] Segment(int marker,params object[] data){byte[] d=Cat(data);return Cat(0xFF,marker,U16(d.Length+2,false),d);}
        /// <summary>A 32 × 16 baseline JPEG: Exif APP1 (big endian), a comment, SOF0 and a scan with a stuffed byte and RST0.</summary>
        public static byte[] Jpeg()
        {
            return Cat(0xFF,0xD8,Segment(0xE1,"Exif\0\0",Tiff(false)),Segment(0xFE,"jpeg comment"),Segment(0xC0,8,U16(16,false),U16(32,false),1,1,0x11,0),
                Segment(0xDA,1,1,0,0,63,0),new byte[]{0x12,0x34,0xFF,0x00,0x56,0xFF,0xD0,0x78},0xFF,0xD9);
        }
        /// <summary>A 3 × 2 GIF89a with a two-colour global table, a comment, an application extension and one frame.</summary>
        public static byte[] Gif()
        {
            return Cat("GIF89a",U16(3,true),U16(2,true),0x80,0,0,new byte[6],0x21,0xFE,9,"gif note!",0,0x21,0xFF,11,"NETSCAPE2.0",3,1,0,0,0,
                0x2C,U16(0,true),U16(0,true),U16(3,true),U16(2,true),0,2,2,0x4C,0x01,0,0x3B);
        }
        /// <summary>A 640 × 480 WebP with VP8X, EXIF (little endian, with the Exif prefix) and an odd-sized XMP chunk.</summary>
        public static byte[] WebP()
        {
            byte[] body=Cat("WEBP","VP8X",U32(10,true),8,0,0,0,0x7F,0x02,0,0xDF,0x01,0,
                "EXIF",U32(164,true),"Exif\0\0",Tiff(true),"XMP ",U32(11,true),"<x:xmpmeta>",0);
            return Cat("RIFF",U32((uint)body.Length,true),body);
        }
        /// <summary>A 1 × 1, 24-bit BMP of 58 bytes.</summary>
        public static byte[] Bmp()
        {
            return Cat("BM",U32(58,true),U32(0,true),U32(54,true),U32(40,true),U32(1,true),U32(1,true),U16(1,true),U16(24,true),new byte[24],new byte[4]);
        }
    }
}
