/*
 * Trims captured clipboard HTML and RTF to the bytes their own framing declares. Html cuts at the
 * header's EndHTML when StartHTML and EndHTML are plausible, and otherwise at the first NUL. Rtf
 * follows the group nesting and cuts after the outermost closing brace, throwing
 * capture.read_failed if the data is truncated or unbalanced.
 */
using System.Globalization;
using System.IO;
using System.Text;
namespace Buffer.Windows;
internal static class ClipboardTextTransport
{
    public static byte[] Html(byte[] bytes)
    {
        var firstNul = Array.IndexOf(bytes, (byte)0);
        if (firstNul < 0) firstNul = bytes.Length;
        var firstHtml = Array.IndexOf(bytes, (byte)'<');
        var headerEnd = firstHtml < 0 ? firstNul : Math.Min(firstHtml, firstNul);
        var header = Encoding.ASCII.GetString(bytes, 0, headerEnd);
        int Field(string label){var index=header.IndexOf(label,StringComparison.Ordinal);if(index<0)return -1;index+=label.Length;var end=index;while(end<header.Length && char.IsAsciiDigit(header[end]))end++;return int.TryParse(header.AsSpan(index,end-index),NumberStyles.None,CultureInfo.InvariantCulture,out var value)?value:-1;}
        var start=Field("StartHTML:");var end=Field("EndHTML:");
        // Missing or non-numeric fields give -1 and fail. Example: with StartHTML:105,
        // EndHTML:200, a 201-byte buffer and '<' at 105, 200 bytes are kept.
        var usable=start>=headerEnd&&end>=start&&end<=bytes.Length?end:firstNul;
        return bytes.AsSpan(0,usable).ToArray();
    }
    public static byte[] Rtf(byte[] bytes)
    {
        if(bytes.Length<6 || !bytes.AsSpan(0,5).SequenceEqual("{\\rtf"u8))throw new InvalidDataException("capture.read_failed");
        int depth=0;int i=0;
        while(i<bytes.Length)
        {
            byte b=bytes[i++];
            if(b=='{'){depth++;continue;}
            // Depth zero closes the outer group, so trailing spaces, tabs, CR and LF are kept and
            // the rest is dropped.
            if(b=='}'){if(--depth<0)throw new InvalidDataException("capture.read_failed");if(depth==0){while(i<bytes.Length&&(bytes[i]==' '||bytes[i]=='\r'||bytes[i]=='\t'||bytes[i]=='\n'))i++;return bytes.AsSpan(0,i).ToArray();}continue;}
            if(b!='\\'){continue;}
            if(i>=bytes.Length)break;
            var esc=bytes[i];
            if(esc=='\\'||esc=='{'||esc=='}'){i++;continue;}
            // \'hh is skipped as three bytes, and a non-letter control symbol as one.
            if(esc=='\''){if(i+2>=bytes.Length)break;i+=3;continue;}
            int nameStart=i;
            while(i<bytes.Length&&((bytes[i]>='a'&&bytes[i]<='z')||(bytes[i]>='A'&&bytes[i]<='Z')))i++;
            if(i==nameStart){i++;continue;}
            // \binN jumps over N raw bytes so braces inside binary data are not counted. A sign,
            // or an N larger than what remains, throws.
            bool binary=bytes.AsSpan(nameStart,i-nameStart).SequenceEqual("bin"u8);
            int numberStart=i;if(i<bytes.Length&&bytes[i]=='-')i++;
            while(i<bytes.Length&&bytes[i]>='0'&&bytes[i]<='9')i++;
            int numberEnd=i;if(i<bytes.Length&&bytes[i]==' ')i++;
            if(binary){
                // Parse only the decimal length token; do not consume a following decimal ASCII byte.
                if(!int.TryParse(Encoding.ASCII.GetString(bytes,numberStart,numberEnd-numberStart),NumberStyles.None,CultureInfo.InvariantCulture,out var count)||count>bytes.Length-i)throw new InvalidDataException("capture.read_failed");
                i+=count;
            }
        }
        throw new InvalidDataException("capture.read_failed");
    }
}
