// Stands in for Xamarin.Forms' value types: Color, Thickness, LayoutOptions, GridLength, Size, Point, Rectangle, Font, Keyboard and the enums the app uses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(ColorTypeConverter))]
    [DebuggerDisplay("R={R}, G={G}, B={B}, A={A}")]
    public readonly struct Color : IEquatable<Color>
    {
        readonly bool m_IsSet;
        readonly float m_R;
        readonly float m_G;
        readonly float m_B;
        readonly float m_A;

        public Color(double r, double g, double b, double a)
        {
            m_IsSet = true;
            m_R = (float)Clamp(r);
            m_G = (float)Clamp(g);
            m_B = (float)Clamp(b);
            m_A = (float)Clamp(a);
        }

        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        public Color(double value) : this(value, value, value, 1)
        {
        }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public static Color Default => default(Color);
        public static Color Accent { get; set; } = FromRgb(51, 153, 230);

        public bool IsDefault => !m_IsSet;
        public double R => m_IsSet ? m_R : -1;
        public double G => m_IsSet ? m_G : -1;
        public double B => m_IsSet ? m_B : -1;
        public double A => m_IsSet ? m_A : -1;

        /// <summary>
        /// Hue, Saturation and Luminosity are recomputed from the stored float channels on every
        /// read, unlike Xamarin.Forms, which keeps the values a color was built from. So
        /// FromHsla(0.5, 0, 0.5) gives r = g = b = 0.5, and ToHsl then finds no spread and reads
        /// Hue back as 0 rather than 0.5. WithSaturation or WithLuminosity on such a gray therefore
        /// starts from hue 0.
        /// </summary>
        public double Hue
        {
            get { ToHsl(out double h, out _, out _); return h; }
        }

        public double Saturation
        {
            get { ToHsl(out _, out double s, out _); return s; }
        }

        public double Luminosity
        {
            get { ToHsl(out _, out _, out double l); return l; }
        }

        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
        public static Color FromUint(uint argb) => FromRgba((byte)((argb & 0x00ff0000) >> 0x10), (byte)((argb & 0x0000ff00) >> 0x8), (byte)(argb & 0x000000ff), (byte)((argb & 0xff000000) >> 0x18));

        public static Color FromHsla(double h, double s, double l, double a = 1)
        {
            FromHsl(Clamp(h), Clamp(s), Clamp(l), out double r, out double g, out double b);
            return new Color(r, g, b, a);
        }

        public static Color FromHsv(double h, double s, double v)
        {
            h = Clamp(h) * 6;
            s = Clamp(s);
            v = Clamp(v);
            int i = (int)Math.Floor(h) % 6;
            double f = h - Math.Floor(h), p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
            switch (i)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }

        // #rgb, #argb, #rrggbb, #aarrggbb, with or without '#', as Xamarin.Forms reads them.
        public static Color FromHex(string hex)
        {
            if (hex == null || hex.Length < 3)
                return Default;
            int idx = hex[0] == '#' ? 1 : 0;
            switch (hex.Length - idx)
            {
                case 3:
                    {
                        uint t1 = ToHexD(hex[idx++]), t2 = ToHexD(hex[idx++]), t3 = ToHexD(hex[idx]);
                        return FromRgb((int)t1, (int)t2, (int)t3);
                    }
                case 4:
                    {
                        uint f1 = ToHexD(hex[idx++]), f2 = ToHexD(hex[idx++]), f3 = ToHexD(hex[idx++]), f4 = ToHexD(hex[idx]);
                        return FromRgba((int)f2, (int)f3, (int)f4, (int)f1);
                    }
                case 6:
                    {
                        uint r = ToHex(hex[idx++]) << 4 | ToHex(hex[idx++]);
                        uint g = ToHex(hex[idx++]) << 4 | ToHex(hex[idx++]);
                        uint b = ToHex(hex[idx++]) << 4 | ToHex(hex[idx]);
                        return FromRgb((int)r, (int)g, (int)b);
                    }
                case 8:
                    {
                        uint a = ToHex(hex[idx++]) << 4 | ToHex(hex[idx++]);
                        uint r = ToHex(hex[idx++]) << 4 | ToHex(hex[idx++]);
                        uint g = ToHex(hex[idx++]) << 4 | ToHex(hex[idx++]);
                        uint b = ToHex(hex[idx++]) << 4 | ToHex(hex[idx]);
                        return FromRgba((int)r, (int)g, (int)b, (int)a);
                    }
                default:
                    return Default;
            }
        }

        static uint ToHex(char c)
        {
            uint x = c;
            if (x >= '0' && x <= '9')
                return x - '0';
            x |= 0x20;
            if (x >= 'a' && x <= 'f')
                return x - 'a' + 10;
            return 0;
        }

        static uint ToHexD(char c)
        {
            uint j = ToHex(c);
            return (j << 4) | j;
        }

        public string ToHex()
        {
            uint red = (uint)(R * 255);
            uint green = (uint)(G * 255);
            uint blue = (uint)(B * 255);
            uint alpha = (uint)(A * 255);
            return $"#{alpha:X2}{red:X2}{green:X2}{blue:X2}";
        }

        /// <summary>
        /// On Color.Default these methods do not throw, unlike Xamarin.Forms, where MultiplyAlpha,
        /// AddLuminosity and the With methods throw InvalidOperationException. Here they read R, G,
        /// B and A as -1 and clamp the result. For example, MultiplyAlpha(0.5) builds Color(-1, -1,
        /// -1, -0.5), which clamps to a set, fully transparent black. AddLuminosity(0.3) sees Hue
        /// 0, Saturation 0 and Luminosity -1, and ends as a gray clamped to 0 with alpha clamped to
        /// 0.
        /// </summary>
        public Color MultiplyAlpha(double alpha) => new Color(R, G, B, A * alpha);
        public Color AddLuminosity(double delta) => FromHsla(Hue, Saturation, Luminosity + delta, A);
        public Color WithHue(double hue) => FromHsla(hue, Saturation, Luminosity, A);
        public Color WithSaturation(double saturation) => FromHsla(Hue, saturation, Luminosity, A);
        public Color WithLuminosity(double luminosity) => FromHsla(Hue, Saturation, luminosity, A);

        void ToHsl(out double h, out double s, out double l)
        {
            double r = R, g = G, b = B;
            double v = Math.Max(r, Math.Max(g, b));
            double m = Math.Min(r, Math.Min(g, b));
            l = (m + v) / 2.0;
            h = 0;
            s = 0;
            if (l <= 0.0)
                return;
            double vm = v - m;
            s = vm;
            if (s <= 0.0)
                return;
            s /= l <= 0.5 ? v + m : 2.0 - v - m;
            double r2 = (v - r) / vm, g2 = (v - g) / vm, b2 = (v - b) / vm;
            if (r == v)
                h = g == m ? 5.0 + b2 : 1.0 - g2;
            else if (g == v)
                h = b == m ? 1.0 + r2 : 3.0 - b2;
            else
                h = r == m ? 3.0 + g2 : 5.0 - r2;
            h /= 6.0;
        }

        static void FromHsl(double h, double s, double l, out double r, out double g, out double b)
        {
            if (s == 0)
            {
                r = g = b = l;
                return;
            }
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            r = HueToRgb(p, q, h + 1.0 / 3);
            g = HueToRgb(p, q, h);
            b = HueToRgb(p, q, h - 1.0 / 3);
        }

        static double HueToRgb(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 1.0 / 2) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        public bool Equals(Color other)
        {
            if (!m_IsSet || !other.m_IsSet)
                return m_IsSet == other.m_IsSet;
            return m_R == other.m_R && m_G == other.m_G && m_B == other.m_B && m_A == other.m_A;
        }

        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => m_IsSet ? HashCode.Combine(m_R, m_G, m_B, m_A) : -1;
        public static bool operator ==(Color color1, Color color2) => color1.Equals(color2);
        public static bool operator !=(Color color1, Color color2) => !color1.Equals(color2);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[Color: A={0}, R={1}, G={2}, B={3}, Hue={4}, Saturation={5}, Luminosity={6}]", A, R, G, B, Hue, Saturation, Luminosity);

        public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
        public static readonly Color AliceBlue = FromRgb(240, 248, 255);
        public static readonly Color AntiqueWhite = FromRgb(250, 235, 215);
        public static readonly Color Aqua = FromRgb(0, 255, 255);
        public static readonly Color Aquamarine = FromRgb(127, 255, 212);
        public static readonly Color Azure = FromRgb(240, 255, 255);
        public static readonly Color Beige = FromRgb(245, 245, 220);
        public static readonly Color Bisque = FromRgb(255, 228, 196);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color BlanchedAlmond = FromRgb(255, 235, 205);
        public static readonly Color Blue = FromRgb(0, 0, 255);
        public static readonly Color BlueViolet = FromRgb(138, 43, 226);
        public static readonly Color Brown = FromRgb(165, 42, 42);
        public static readonly Color BurlyWood = FromRgb(222, 184, 135);
        public static readonly Color CadetBlue = FromRgb(95, 158, 160);
        public static readonly Color Chartreuse = FromRgb(127, 255, 0);
        public static readonly Color Chocolate = FromRgb(210, 105, 30);
        public static readonly Color Coral = FromRgb(255, 127, 80);
        public static readonly Color CornflowerBlue = FromRgb(100, 149, 237);
        public static readonly Color Cornsilk = FromRgb(255, 248, 220);
        public static readonly Color Crimson = FromRgb(220, 20, 60);
        public static readonly Color Cyan = FromRgb(0, 255, 255);
        public static readonly Color DarkBlue = FromRgb(0, 0, 139);
        public static readonly Color DarkCyan = FromRgb(0, 139, 139);
        public static readonly Color DarkGoldenrod = FromRgb(184, 134, 11);
        public static readonly Color DarkGray = FromRgb(169, 169, 169);
        public static readonly Color DarkGreen = FromRgb(0, 100, 0);
        public static readonly Color DarkKhaki = FromRgb(189, 183, 107);
        public static readonly Color DarkMagenta = FromRgb(139, 0, 139);
        public static readonly Color DarkOliveGreen = FromRgb(85, 107, 47);
        public static readonly Color DarkOrange = FromRgb(255, 140, 0);
        public static readonly Color DarkOrchid = FromRgb(153, 50, 204);
        public static readonly Color DarkRed = FromRgb(139, 0, 0);
        public static readonly Color DarkSalmon = FromRgb(233, 150, 122);
        public static readonly Color DarkSeaGreen = FromRgb(143, 188, 143);
        public static readonly Color DarkSlateBlue = FromRgb(72, 61, 139);
        public static readonly Color DarkSlateGray = FromRgb(47, 79, 79);
        public static readonly Color DarkTurquoise = FromRgb(0, 206, 209);
        public static readonly Color DarkViolet = FromRgb(148, 0, 211);
        public static readonly Color DeepPink = FromRgb(255, 20, 147);
        public static readonly Color DeepSkyBlue = FromRgb(0, 191, 255);
        public static readonly Color DimGray = FromRgb(105, 105, 105);
        public static readonly Color DodgerBlue = FromRgb(30, 144, 255);
        public static readonly Color Firebrick = FromRgb(178, 34, 34);
        public static readonly Color FloralWhite = FromRgb(255, 250, 240);
        public static readonly Color ForestGreen = FromRgb(34, 139, 34);
        public static readonly Color Fuchsia = FromRgb(255, 0, 255);
        public static readonly Color Gainsboro = FromRgb(220, 220, 220);
        public static readonly Color GhostWhite = FromRgb(248, 248, 255);
        public static readonly Color Gold = FromRgb(255, 215, 0);
        public static readonly Color Goldenrod = FromRgb(218, 165, 32);
        public static readonly Color Gray = FromRgb(128, 128, 128);
        public static readonly Color Green = FromRgb(0, 128, 0);
        public static readonly Color GreenYellow = FromRgb(173, 255, 47);
        public static readonly Color Honeydew = FromRgb(240, 255, 240);
        public static readonly Color HotPink = FromRgb(255, 105, 180);
        public static readonly Color IndianRed = FromRgb(205, 92, 92);
        public static readonly Color Indigo = FromRgb(75, 0, 130);
        public static readonly Color Ivory = FromRgb(255, 255, 240);
        public static readonly Color Khaki = FromRgb(240, 230, 140);
        public static readonly Color Lavender = FromRgb(230, 230, 250);
        public static readonly Color LavenderBlush = FromRgb(255, 240, 245);
        public static readonly Color LawnGreen = FromRgb(124, 252, 0);
        public static readonly Color LemonChiffon = FromRgb(255, 250, 205);
        public static readonly Color LightBlue = FromRgb(173, 216, 230);
        public static readonly Color LightCoral = FromRgb(240, 128, 128);
        public static readonly Color LightCyan = FromRgb(224, 255, 255);
        public static readonly Color LightGoldenrodYellow = FromRgb(250, 250, 210);
        public static readonly Color LightGray = FromRgb(211, 211, 211);
        public static readonly Color LightGreen = FromRgb(144, 238, 144);
        public static readonly Color LightPink = FromRgb(255, 182, 193);
        public static readonly Color LightSalmon = FromRgb(255, 160, 122);
        public static readonly Color LightSeaGreen = FromRgb(32, 178, 170);
        public static readonly Color LightSkyBlue = FromRgb(135, 206, 250);
        public static readonly Color LightSlateGray = FromRgb(119, 136, 153);
        public static readonly Color LightSteelBlue = FromRgb(176, 196, 222);
        public static readonly Color LightYellow = FromRgb(255, 255, 224);
        public static readonly Color Lime = FromRgb(0, 255, 0);
        public static readonly Color LimeGreen = FromRgb(50, 205, 50);
        public static readonly Color Linen = FromRgb(250, 240, 230);
        public static readonly Color Magenta = FromRgb(255, 0, 255);
        public static readonly Color Maroon = FromRgb(128, 0, 0);
        public static readonly Color MediumAquamarine = FromRgb(102, 205, 170);
        public static readonly Color MediumBlue = FromRgb(0, 0, 205);
        public static readonly Color MediumOrchid = FromRgb(186, 85, 211);
        public static readonly Color MediumPurple = FromRgb(147, 112, 219);
        public static readonly Color MediumSeaGreen = FromRgb(60, 179, 113);
        public static readonly Color MediumSlateBlue = FromRgb(123, 104, 238);
        public static readonly Color MediumSpringGreen = FromRgb(0, 250, 154);
        public static readonly Color MediumTurquoise = FromRgb(72, 209, 204);
        public static readonly Color MediumVioletRed = FromRgb(199, 21, 133);
        public static readonly Color MidnightBlue = FromRgb(25, 25, 112);
        public static readonly Color MintCream = FromRgb(245, 255, 250);
        public static readonly Color MistyRose = FromRgb(255, 228, 225);
        public static readonly Color Moccasin = FromRgb(255, 228, 181);
        public static readonly Color NavajoWhite = FromRgb(255, 222, 173);
        public static readonly Color Navy = FromRgb(0, 0, 128);
        public static readonly Color OldLace = FromRgb(253, 245, 230);
        public static readonly Color Olive = FromRgb(128, 128, 0);
        public static readonly Color OliveDrab = FromRgb(107, 142, 35);
        public static readonly Color Orange = FromRgb(255, 165, 0);
        public static readonly Color OrangeRed = FromRgb(255, 69, 0);
        public static readonly Color Orchid = FromRgb(218, 112, 214);
        public static readonly Color PaleGoldenrod = FromRgb(238, 232, 170);
        public static readonly Color PaleGreen = FromRgb(152, 251, 152);
        public static readonly Color PaleTurquoise = FromRgb(175, 238, 238);
        public static readonly Color PaleVioletRed = FromRgb(219, 112, 147);
        public static readonly Color PapayaWhip = FromRgb(255, 239, 213);
        public static readonly Color PeachPuff = FromRgb(255, 218, 185);
        public static readonly Color Peru = FromRgb(205, 133, 63);
        public static readonly Color Pink = FromRgb(255, 192, 203);
        public static readonly Color Plum = FromRgb(221, 160, 221);
        public static readonly Color PowderBlue = FromRgb(176, 224, 230);
        public static readonly Color Purple = FromRgb(128, 0, 128);
        public static readonly Color Red = FromRgb(255, 0, 0);
        public static readonly Color RosyBrown = FromRgb(188, 143, 143);
        public static readonly Color RoyalBlue = FromRgb(65, 105, 225);
        public static readonly Color SaddleBrown = FromRgb(139, 69, 19);
        public static readonly Color Salmon = FromRgb(250, 128, 114);
        public static readonly Color SandyBrown = FromRgb(244, 164, 96);
        public static readonly Color SeaGreen = FromRgb(46, 139, 87);
        public static readonly Color SeaShell = FromRgb(255, 245, 238);
        public static readonly Color Sienna = FromRgb(160, 82, 45);
        public static readonly Color Silver = FromRgb(192, 192, 192);
        public static readonly Color SkyBlue = FromRgb(135, 206, 235);
        public static readonly Color SlateBlue = FromRgb(106, 90, 205);
        public static readonly Color SlateGray = FromRgb(112, 128, 144);
        public static readonly Color Snow = FromRgb(255, 250, 250);
        public static readonly Color SpringGreen = FromRgb(0, 255, 127);
        public static readonly Color SteelBlue = FromRgb(70, 130, 180);
        public static readonly Color Tan = FromRgb(210, 180, 140);
        public static readonly Color Teal = FromRgb(0, 128, 128);
        public static readonly Color Thistle = FromRgb(216, 191, 216);
        public static readonly Color Tomato = FromRgb(255, 99, 71);
        public static readonly Color Turquoise = FromRgb(64, 224, 208);
        public static readonly Color Violet = FromRgb(238, 130, 238);
        public static readonly Color Wheat = FromRgb(245, 222, 179);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color WhiteSmoke = FromRgb(245, 245, 245);
        public static readonly Color Yellow = FromRgb(255, 255, 0);
        public static readonly Color YellowGreen = FromRgb(154, 205, 50);
    }

    [TypeConverter(typeof(ThicknessTypeConverter))]
    public struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;
        public bool IsDefault => Left == 0 && Top == 0 && Right == 0 && Bottom == 0;

        public static implicit operator Thickness(Size size) => new Thickness(size.Width, size.Height, size.Width, size.Height);
        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);

        public bool Equals(Thickness other) => Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
        public override bool Equals(object obj) => obj is Thickness other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public static bool operator ==(Thickness left, Thickness right) => left.Equals(right);
        public static bool operator !=(Thickness left, Thickness right) => !left.Equals(right);

        public void Deconstruct(out double left, out double top, out double right, out double bottom)
        {
            left = Left;
            top = Top;
            right = Right;
            bottom = Bottom;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Left, Top, Right, Bottom);
    }

    public enum LayoutAlignment
    {
        Start = 0,
        Center = 1,
        End = 2,
        Fill = 3,
    }

    [Flags]
    public enum LayoutExpandFlag
    {
        Expand = 4,
    }

    [TypeConverter(typeof(LayoutOptionsConverter))]
    public struct LayoutOptions : IEquatable<LayoutOptions>
    {
        int m_Flags;

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            m_Flags = (int)alignment | (expands ? (int)LayoutExpandFlag.Expand : 0);
        }

        public LayoutAlignment Alignment
        {
            get { return (LayoutAlignment)(m_Flags & 3); }
            set { m_Flags = (m_Flags & ~3) | (int)value; }
        }

        public bool Expands
        {
            get { return (m_Flags & (int)LayoutExpandFlag.Expand) != 0; }
            set { m_Flags = (m_Flags & 3) | (value ? (int)LayoutExpandFlag.Expand : 0); }
        }

        public bool Equals(LayoutOptions other) => m_Flags == other.m_Flags;
        public override bool Equals(object obj) => obj is LayoutOptions other && Equals(other);
        public override int GetHashCode() => m_Flags;
        public static bool operator ==(LayoutOptions a, LayoutOptions b) => a.Equals(b);
        public static bool operator !=(LayoutOptions a, LayoutOptions b) => !a.Equals(b);
        public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
    }

    public enum GridUnitType
    {
        Absolute,
        Star,
        Auto,
    }

    [TypeConverter(typeof(GridLengthTypeConverter))]
    [DebuggerDisplay("{Value}.{GridUnitType}")]
    public struct GridLength : IEquatable<GridLength>
    {
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);

        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            if (value < 0 || double.IsNaN(value))
                throw new ArgumentException("value is less than 0 or is not a number", nameof(value));
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;

        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);

        public bool Equals(GridLength other) => Value == other.Value && GridUnitType == other.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
        public static bool operator ==(GridLength a, GridLength b) => a.Equals(b);
        public static bool operator !=(GridLength a, GridLength b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}.{1}", Value, GridUnitType);
    }

    [TypeConverter(typeof(SizeTypeConverter))]
    public struct Size : IEquatable<Size>
    {
        public static readonly Size Zero;

        /// <summary>
        /// A NaN width or height is stored as given in this stub, unlike Xamarin.Forms, whose Size
        /// throws ArgumentException for NaN in its constructor and setters.
        /// </summary>
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsZero => Width == 0 && Height == 0;

        public static Size operator +(Size s1, Size s2) => new Size(s1.Width + s2.Width, s1.Height + s2.Height);
        public static Size operator -(Size s1, Size s2) => new Size(s1.Width - s2.Width, s1.Height - s2.Height);
        public static Size operator *(Size s1, double value) => new Size(s1.Width * value, s1.Height * value);
        public static bool operator ==(Size s1, Size s2) => s1.Equals(s2);
        public static bool operator !=(Size s1, Size s2) => !s1.Equals(s2);
        public static explicit operator Point(Size size) => new Point(size.Width, size.Height);

        public bool Equals(Size other) => Width.Equals(other.Width) && Height.Equals(other.Height);
        public override bool Equals(object obj) => obj is Size other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{Width={0} Height={1}}}", Width, Height);
    }

    [TypeConverter(typeof(PointTypeConverter))]
    public struct Point : IEquatable<Point>
    {
        public static readonly Point Zero;

        /// <summary>
        /// NaN coordinates are accepted here, unlike Xamarin.Forms, whose Point constructor throws
        /// ArgumentException when x or y is NaN.
        /// </summary>
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Point(Size sz)
        {
            X = sz.Width;
            Y = sz.Height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public bool IsEmpty => X == 0 && Y == 0;

        public Point Offset(double dx, double dy) => new Point(X + dx, Y + dy);
        public double Distance(Point other) => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2));
        public Point Round() => new Point(Math.Round(X), Math.Round(Y));

        public static Point operator +(Point pt, Size sz) => new Point(pt.X + sz.Width, pt.Y + sz.Height);
        public static Point operator -(Point pt, Size sz) => new Point(pt.X - sz.Width, pt.Y - sz.Height);
        public static bool operator ==(Point a, Point b) => a.Equals(b);
        public static bool operator !=(Point a, Point b) => !a.Equals(b);
        public static explicit operator Size(Point pt) => new Size(pt.X, pt.Y);

        public bool Equals(Point other) => X.Equals(other.X) && Y.Equals(other.Y);
        public override bool Equals(object obj) => obj is Point other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1}}}", X, Y);
    }

    [TypeConverter(typeof(RectangleTypeConverter))]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public static readonly Rectangle Zero;

        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;
        public Point Location => new Point(X, Y);
        public Size Size => new Size(Width, Height);
        public Point Center => new Point(X + Width / 2, Y + Height / 2);
        public bool IsEmpty => Width <= 0 || Height <= 0;

        public static Rectangle FromLTRB(double left, double top, double right, double bottom) => new Rectangle(left, top, right - left, bottom - top);
        public bool Contains(Point pt) => pt.X >= X && pt.Y >= Y && pt.X < Right && pt.Y < Bottom;
        public bool Contains(double x, double y) => Contains(new Point(x, y));
        public Rectangle Inflate(double width, double height) => new Rectangle(X - width, Y - height, Width + 2 * width, Height + 2 * height);
        public Rectangle Offset(double dx, double dy) => new Rectangle(X + dx, Y + dy, Width, Height);

        public bool Equals(Rectangle other) => X.Equals(other.X) && Y.Equals(other.Y) && Width.Equals(other.Width) && Height.Equals(other.Height);
        public override bool Equals(object obj) => obj is Rectangle other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public static bool operator ==(Rectangle a, Rectangle b) => a.Equals(b);
        public static bool operator !=(Rectangle a, Rectangle b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1} Width={2} Height={3}}}", X, Y, Width, Height);
    }

    [Flags]
    public enum FontAttributes
    {
        None = 0,
        Bold = 1 << 0,
        Italic = 1 << 1,
    }

    public enum NamedSize
    {
        Default = 0,
        Micro = 1,
        Small = 2,
        Medium = 3,
        Large = 4,
        Body = 5,
        Header = 6,
        Title = 7,
        Subtitle = 8,
        Caption = 9,
    }

    public struct Font : IEquatable<Font>
    {
        public string FontFamily { get; private set; }
        public double FontSize { get; private set; }
        public NamedSize NamedSize { get; private set; }
        public FontAttributes FontAttributes { get; private set; }
        public bool IsDefault => FontSize == 0 && NamedSize == NamedSize.Default && FontFamily == null && FontAttributes == FontAttributes.None;
        public bool UseNamedSize => FontSize <= 0;

        public static Font Default => default(Font);

        public static Font OfSize(string name, double size) => new Font { FontFamily = name, FontSize = size };
        public static Font OfSize(string name, NamedSize size) => new Font { FontFamily = name, NamedSize = size };
        public static Font SystemFontOfSize(double size) => new Font { FontSize = size };
        public static Font SystemFontOfSize(NamedSize size) => new Font { NamedSize = size };
        public static Font SystemFontOfSize(double size, FontAttributes attributes) => new Font { FontSize = size, FontAttributes = attributes };
        public static Font SystemFontOfSize(NamedSize size, FontAttributes attributes) => new Font { NamedSize = size, FontAttributes = attributes };

        public Font WithSize(double size) => new Font { FontFamily = FontFamily, FontSize = size, FontAttributes = FontAttributes };
        public Font WithSize(NamedSize size) => new Font { FontFamily = FontFamily, NamedSize = size, FontAttributes = FontAttributes };
        public Font WithAttributes(FontAttributes attributes) => new Font { FontFamily = FontFamily, FontSize = FontSize, NamedSize = NamedSize, FontAttributes = attributes };

        public bool Equals(Font other) => FontFamily == other.FontFamily && FontSize == other.FontSize && NamedSize == other.NamedSize && FontAttributes == other.FontAttributes;
        public override bool Equals(object obj) => obj is Font other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(FontFamily, FontSize, NamedSize, FontAttributes);
        public static bool operator ==(Font left, Font right) => left.Equals(right);
        public static bool operator !=(Font left, Font right) => !left.Equals(right);
    }

    [Flags]
    public enum KeyboardFlags
    {
        None = 0,
        CapitalizeSentence = 1,
        Spellcheck = 1 << 1,
        Suggestions = 1 << 2,
        CapitalizeWord = 1 << 3,
        CapitalizeCharacter = 1 << 4,
        CapitalizeNone = 1 << 5,
        All = -1,
    }

    [TypeConverter(typeof(KeyboardTypeConverter))]
    public class Keyboard
    {
        readonly string m_Name;

        internal Keyboard(string name)
        {
            m_Name = name;
        }

        internal Keyboard(KeyboardFlags flags)
        {
            m_Name = "Custom";
            Flags = flags;
        }

        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Chat { get; } = new Keyboard("Chat");
        public static Keyboard Email { get; } = new Keyboard("Email");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Plain { get; } = new Keyboard("Plain");
        public static Keyboard Telephone { get; } = new Keyboard("Telephone");
        public static Keyboard Text { get; } = new Keyboard("Text");
        public static Keyboard Url { get; } = new Keyboard("Url");

        public KeyboardFlags Flags { get; }

        public static Keyboard Create(KeyboardFlags flags) => new Keyboard(flags);

        public override string ToString() => m_Name;
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal,
    }

    public enum TextAlignment
    {
        Start,
        Center,
        End,
    }

    public enum LineBreakMode
    {
        NoWrap,
        WordWrap,
        CharacterWrap,
        HeadTruncation,
        TailTruncation,
        MiddleTruncation,
    }

    [Flags]
    [TypeConverter(typeof(TextDecorationConverter))]
    public enum TextDecorations
    {
        None = 0,
        Underline = 1 << 0,
        Strikethrough = 1 << 1,
    }

    public enum TextTransform
    {
        None,
        Default,
        Lowercase,
        Uppercase,
    }

    public enum TextType
    {
        Text,
        Html,
    }

    public enum Aspect
    {
        AspectFit,
        AspectFill,
        Fill,
    }

    public enum EditorAutoSizeOption
    {
        Disabled = 0,
        TextChanges = 1,
    }

    public enum ReturnType
    {
        Default,
        Done,
        Go,
        Next,
        Search,
        Send,
    }

    public enum ClearButtonVisibility
    {
        Never,
        WhileEditing,
    }

    public enum ScrollOrientation
    {
        Vertical,
        Horizontal,
        Both,
        Neither,
    }

    public enum ScrollToPosition
    {
        MakeVisible = 0,
        Start = 1,
        Center = 2,
        End = 3,
    }

    public enum ScrollBarVisibility
    {
        Default,
        Always,
        Never,
    }

    public enum SeparatorVisibility
    {
        Default = 0,
        None = 1,
    }

    public enum ListViewSelectionMode
    {
        None,
        Single,
    }

    public enum ListViewCachingStrategy
    {
        RetainElement = 0,
        RecycleElement = 1 << 0,
        RecycleElementAndDataTemplate = RecycleElement | 1 << 1,
    }

    public enum FlowDirection
    {
        MatchParent = 0,
        LeftToRight = 1,
        RightToLeft = 2,
    }

    public enum TargetIdiom
    {
        Unsupported,
        Phone,
        Tablet,
        Desktop,
        TV,
        Watch,
    }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0,
        XProportional = 1 << 0,
        YProportional = 1 << 1,
        WidthProportional = 1 << 2,
        HeightProportional = 1 << 3,
        PositionProportional = 1 | 1 << 1,
        SizeProportional = 1 << 2 | 1 << 3,
        All = ~0,
    }

    public enum ToolbarItemOrder
    {
        Default,
        Primary,
        Secondary,
    }

    public enum ButtonContentLayoutPosition
    {
        Left,
        Top,
        Right,
        Bottom,
    }
}
