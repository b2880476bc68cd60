// Stand-in for the java.* classes (IKVM's JDK mapping) that TalmeVio calls: streams, files, dates, lists, geometry.
using System;
using System.Collections;
using System.Collections.Generic;

namespace java.lang
{
    public interface Iterable : IEnumerable { }

    public class StringBuilder
    {
        private readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();
        public StringBuilder append(string s) { sb.Append(s); return this; }
        public override string ToString() => sb.ToString();
    }
}

namespace java.security
{
    public class GeneralSecurityException : Exception
    {
        public GeneralSecurityException(string message) : base(message) { }
    }
}

namespace java.io
{
    public interface Closeable { void close(); }

    public class File
    {
        internal readonly string path;
        public File(string path) { this.path = path; }
        public override string ToString() => path;
    }

    public abstract class InputStream : Closeable
    {
        public abstract int read();
        // Java's rule: the count read, or -1 at the end.
        public virtual int read(byte[] b, int off, int len)
        {
            if (len == 0) return 0;
            int n = 0;
            for (; n < len; n++)
            {
                int c = read();
                if (c < 0) break;
                b[off + n] = (byte)c;
            }
            return n == 0 ? -1 : n;
        }
        public virtual void close() { }

        internal byte[] readAll()
        {
            var ms = new System.IO.MemoryStream();
            var buf = new byte[8192];
            int n;
            while ((n = read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
            return ms.ToArray();
        }
    }

    public class ByteArrayInputStream : InputStream
    {
        private readonly byte[] buf;
        private int pos;
        public ByteArrayInputStream(byte[] buf) { this.buf = buf; }
        public override int read() => pos < buf.Length ? buf[pos++] : -1;
        public override int read(byte[] b, int off, int len)
        {
            if (len == 0) return 0;
            if (pos >= buf.Length) return -1;
            int n = Math.Min(len, buf.Length - pos);
            Array.Copy(buf, pos, b, off, n);
            pos += n;
            return n;
        }
    }

    public abstract class OutputStream : Closeable
    {
        /// <summary>
        /// Java declares write(int) as the abstract method and builds write(byte[], int, int) on
        /// top of it. Here write(byte[], int, int) is the abstract one, and there is no write(int)
        /// at all.
        /// </summary>
        public abstract void write(byte[] b, int off, int len);
        public virtual void write(byte[] b) { write(b, 0, b.Length); }
        public virtual void close() { }
    }

    public class ByteArrayOutputStream : OutputStream
    {
        private readonly System.IO.MemoryStream ms = new System.IO.MemoryStream();
        public override void write(byte[] b, int off, int len) { ms.Write(b, off, len); }
        public byte[] toByteArray() => ms.ToArray();
    }

    public class FileOutputStream : OutputStream
    {
        private readonly System.IO.FileStream fs;
        public FileOutputStream(File file) { fs = new System.IO.FileStream(file.path, System.IO.FileMode.Create, System.IO.FileAccess.Write); }
        public override void write(byte[] b, int off, int len) { fs.Write(b, off, len); }
        public override void close() { fs.Dispose(); }
    }
}

namespace java.util
{
    public class Date
    {
        internal readonly DateTime time;
        public Date() : this(DateTime.Now) { }
        internal Date(DateTime time) { this.time = time; }
    }

    public class Calendar
    {
        internal DateTime time = DateTime.Now;
        public static Calendar getInstance() => new Calendar();
        public Date getTime() => new Date(time);
        public void setTime(Date date) { time = date.time; }
        public long getTimeInMillis() => (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        public void setTimeInMillis(long millis) { time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(millis).ToLocalTime(); }
    }

    public interface Collection : java.lang.Iterable
    {
        int size();
    }

    public interface List : Collection
    {
        bool add(object o);
        bool addAll(Collection c);
        object get(int index);
    }

    public class ArrayList : List
    {
        internal readonly System.Collections.Generic.List<object> items;
        public ArrayList() { items = new System.Collections.Generic.List<object>(); }
        public ArrayList(int initialCapacity) { items = new System.Collections.Generic.List<object>(initialCapacity); }
        public virtual bool add(object o) { items.Add(o); return true; }
        public virtual bool addAll(Collection c) { foreach (object o in c) add(o); return true; }
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the .NET list, where
        /// Java's ArrayList throws IndexOutOfBoundsException.
        /// </summary>
        public virtual object get(int index) => items[index];
        public virtual int size() => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace java.text
{
    public abstract class DateFormat
    {
        public abstract string format(java.util.Date date);
    }

    /// <summary>
    /// This formats with the invariant culture, where Java's SimpleDateFormat uses the default
    /// locale. Only a, E and S are rewritten, and they are rewritten inside quoted text too. Every
    /// other letter keeps its .NET meaning, even where Java reads it differently.
    /// </summary>
    public class SimpleDateFormat : DateFormat
    {
        private readonly string pattern;
        public SimpleDateFormat(string pattern) { this.pattern = pattern; }
        // Java's pattern letters that differ from .NET's: 'a' (am/pm), 'E' (day name), 'S' (millis).
        public override string format(java.util.Date date) =>
            date.time.ToString(pattern.Replace("a", "tt").Replace("EEEE", "dddd").Replace("E", "ddd").Replace("S", "f"),
                System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace java.awt
{
    public class Color
    {
        public static readonly Color black = new Color(0, 0, 0);
        internal readonly int r, g, b;
        private Color(int r, int g, int b) { this.r = r; this.g = g; this.b = b; }
    }
}

namespace java.awt.image
{
    public interface RenderedImage { }

    // An image held as its encoded bytes (PNG, JPEG, ...) and its decoded size.
    public class BufferedImage : RenderedImage
    {
        internal readonly byte[] encoded;
        internal BufferedImage(byte[] encoded) { this.encoded = encoded; }
    }
}

namespace java.awt.geom
{
    public class AffineTransform
    {
        // The PDF matrix [a b c d e f].
        internal double a = 1, b, c, d = 1, e, f;
        public AffineTransform() { }
        public AffineTransform(float m00, float m10, float m01, float m11, float m02, float m12)
        {
            a = m00; b = m10; c = m01; d = m11; e = m02; f = m12;
        }
        public static AffineTransform getQuadrantRotateInstance(int numquadrants)
        {
            var t = new AffineTransform();
            t.rotate(numquadrants * Math.PI / 2);
            return t;
        }
        // Concatenates a rotation by theta radians (this = this x R).
        public void rotate(double theta)
        {
            double cos = Math.Cos(theta), sin = Math.Sin(theta);
            if (Math.Abs(cos) < 1e-12) cos = 0;
            if (Math.Abs(sin) < 1e-12) sin = 0;
            double na = a * cos + c * sin, nb = b * cos + d * sin;
            double nc = -a * sin + c * cos, nd = -b * sin + d * cos;
            a = na; b = nb; c = nc; d = nd;
        }
        internal float[] toArray() => new[] { (float)a, (float)b, (float)c, (float)d, (float)e, (float)f };
    }

    public abstract class RectangularShape
    {
        public abstract double getX();
        public abstract double getY();
        public abstract double getWidth();
        public abstract double getHeight();
    }

    public abstract class Rectangle2D : RectangularShape
    {
        public class Float : Rectangle2D
        {
            private readonly float x, y, w, h;
            public Float(float x, float y, float w, float h) { this.x = x; this.y = y; this.w = w; this.h = h; }
            public override double getX() => x;
            public override double getY() => y;
            public override double getWidth() => w;
            public override double getHeight() => h;
        }
    }
}
