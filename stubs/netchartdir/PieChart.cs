// Stands in for ChartDirector's PieChart (netchartdir.dll), which Pridavex.SB.VSAInterop.ChartDirector.PieChart drives by
// reflection: a plain renderer (System.Drawing) that draws the sectors it was given into a PNG of the requested size and
// writes an HTML image map with one <area> per sector. Colours are 0xTTRRGGBB, TT being transparency (0 = opaque).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ChartDirector
{
    public class PieChart
    {
        internal const int Transparent = -16777216;
        internal const int SameAsMainColor = -65529;
        internal const int DataColor = -65528;
        private static readonly int[] DefaultColors = { 0xff3333, 0x33ff33, 0x6666ff, 0xffff00, 0xff66ff, 0x99ffff, 0xffcc33, 0xcccccc };

        private readonly int m_width, m_height;
        private int m_x, m_y, m_r;
        private double[] m_data = new double[0];
        private string[] m_labels = new string[0];
        private readonly Dictionary<int, int> m_palette = new Dictionary<int, int>();
        private readonly Dictionary<int, int> m_explode = new Dictionary<int, int>();
        private double[] m_depths;
        private int m_depth;
        private double m_startAngle, m_viewAngle;
        private bool m_clockwise = true;
        private bool m_antiAlias = true;
        private string m_labelFormat = "{label} ({percent}%)";
        private int m_labelLayout, m_labelPos;
        private TextBox m_labelStyle = new TextBox("", 8, 0);
        private TextBox m_title;
        private LegendBox m_legend;
        private Bitmap m_image;
        private List<Point[]> m_sectorAreas;

        public PieChart(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_x = width / 2;
            m_y = height / 2;
            m_r = Math.Min(width, height) / 3;
        }

        public void setPieSize(int x, int y, int r) { m_x = x; m_y = y; m_r = r; }
        public void setData(double[] data, string[] labels) { m_data = data; m_labels = labels; }
        public void setLabelFormat(string formatString) { m_labelFormat = formatString; }
        public void setLabelLayout(int layoutMethod, int pos) { m_labelLayout = layoutMethod; m_labelPos = pos; }
        public void set3D(int depth, double angle) { m_depth = depth; m_depths = null; m_viewAngle = angle; }
        public void set3D2(double[] depths, double angle) { m_depths = depths; m_viewAngle = angle; }
        public void setStartAngle(double startAngle, bool clockWise) { m_startAngle = startAngle; m_clockwise = clockWise; }
        public void setAntiAlias(bool antiAliasShape, int antiAliasText) { m_antiAlias = antiAliasShape; }
        public void setExplode(int sectorNo, int distance) { m_explode[sectorNo] = distance; }

        public void setExplodeGroup(int startSector, int endSector, int distance)
        {
            for (int i = startSector; i <= endSector; i++)
            {
                m_explode[i] = distance;
            }
        }

        public void setColors2(int paletteEntry, int[] colors)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                m_palette[paletteEntry + i] = colors[i];
            }
        }

        public TextBox setLabelStyle(string font, double fontSize, int fontColor)
        {
            return m_labelStyle = new TextBox(font, fontSize, fontColor);
        }

        public TextBox addTitle2(int alignment, string text, string font, double fontSize)
        {
            m_title = new TextBox(font, fontSize, 0);
            m_title.Text = text;
            return m_title;
        }

        public LegendBox addLegend(int x, int y, bool vertical, string font, double fontSize)
        {
            return m_legend = new LegendBox(x, y, vertical, font, fontSize);
        }

        public DrawArea makeChart()
        {
            if (m_image == null)
            {
                Draw();
            }
            return new DrawArea(m_image);
        }

        public string makeTmpFile(string dirname)
        {
            makeChart();
            string name = "cd" + Guid.NewGuid().ToString("N") + ".png";
            m_image.Save(Path.Combine(dirname, name), ImageFormat.Png);
            return name;
        }

        public string getHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            makeChart();
            StringBuilder map = new StringBuilder();
            for (int i = 0; i < m_sectorAreas.Count; i++)
            {
                string coords = string.Join(",", m_sectorAreas[i].Select(p => (p.X + offsetX) + "," + (p.Y + offsetY)).ToArray());
                map.Append(Area("poly", coords, url, queryFormat, extraAttr, i)).Append('\n');
            }
            return map.ToString();
        }

        internal int SectorCount { get { return Math.Min(m_data.Length, m_labels.Length); } }

        internal int SectorColor(int i)
        {
            int color;
            return m_palette.TryGetValue(DataColor + i, out color) ? color : DefaultColors[i % DefaultColors.Length];
        }

        /// <summary>Replaces {label}, {value}, {percent} and {sector} with sector i's values.</summary>
        internal string Fill(string format, int i)
        {
            double total = m_data.Take(SectorCount).Sum();
            double percent = total == 0 ? 0 : 100 * m_data[i] / total;
            return (format ?? "").Replace("{label}", m_labels[i])
                .Replace("{value}", m_data[i].ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{percent}", percent.ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{sector}", i.ToString(CultureInfo.InvariantCulture));
        }

        internal string Area(string shape, string coords, string url, string queryFormat, string extraAttr, int i)
        {
            string href = "";
            if (!string.IsNullOrEmpty(url))
            {
                string query = Fill(queryFormat, i);
                href = " href=\"" + url + (query.Length == 0 ? "" : (url.Contains("?") ? "&" : "?") + query) + "\"";
            }
            string extra = Fill(extraAttr, i);
            return string.Format("<area shape=\"{0}\" coords=\"{1}\"{2}{3}>", shape, coords, href, extra.Length == 0 ? "" : " " + extra);
        }

        internal static Color ToColor(int color)
        {
            return Color.FromArgb(255 - ((color >> 24) & 0xff), (color >> 16) & 0xff, (color >> 8) & 0xff, color & 0xff);
        }

        internal static Font ToFont(string font, double size)
        {
            bool bold = font != null && (font.Contains("bd") || font.IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0);
            return new Font(FontFamily.GenericSansSerif, (float)Math.Max(size, 1), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        internal static string PlainText(string text)
        {
            return Regex.Replace(text ?? "", @"<\*[^*]*\*>", "");
        }

        private void Draw()
        {
            int n = SectorCount;
            double total = m_data.Take(n).Sum();
            m_image = new Bitmap(m_width, m_height, PixelFormat.Format32bppArgb);
            m_sectorAreas = new List<Point[]>();
            using (Graphics g = Graphics.FromImage(m_image))
            {
                g.Clear(Color.White);
                g.SmoothingMode = m_antiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;
                if (m_title != null)
                {
                    using (Font font = ToFont(m_title.FontName, m_title.FontSize))
                    {
                        SizeF size = g.MeasureString(m_title.Text, font);
                        g.DrawString(m_title.Text, font, Brushes.Black, (m_width - size.Width) / 2, 2);
                    }
                }

                // angles as System.Drawing counts them: degrees clockwise from 3 o'clock; the first sector starts at 12 o'clock
                float angle = (float)(-90 + (m_clockwise ? m_startAngle : -m_startAngle));
                // a 3D view seen at m_viewAngle degrees from above flattens the pie into an ellipse
                float ry = m_viewAngle == 0 ? m_r : (float)(m_r * Math.Cos(m_viewAngle * Math.PI / 180));
                for (int i = 0; i < n; i++)
                {
                    // with nothing to show, every sector gets an equal share (the caller fades them)
                    float sweep = (float)(360 * (total == 0 ? 1.0 / n : m_data[i] / total)) * (m_clockwise ? 1 : -1);
                    double mid = (angle + sweep / 2) * Math.PI / 180;
                    int explode;
                    m_explode.TryGetValue(i, out explode);
                    float cx = m_x + (float)(explode * Math.Cos(mid)), cy = m_y + (float)(explode * Math.Sin(mid) * ry / m_r);
                    int depth = m_depths != null ? (i < m_depths.Length ? (int)m_depths[i] : 0) : m_depth;
                    Color color = ToColor(SectorColor(i));

                    // the sector as a polygon: its centre and its rim, a point every 5 degrees or less
                    List<PointF> sector = new List<PointF> { new PointF(cx, cy) };
                    int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / 5));
                    for (int s = 0; s <= steps; s++)
                    {
                        double a = (angle + sweep * s / steps) * Math.PI / 180;
                        sector.Add(new PointF(cx + (float)(m_r * Math.Cos(a)), cy + (float)(ry * Math.Sin(a))));
                    }
                    if (sweep != 0)
                    {
                        using (SolidBrush side = new SolidBrush(Color.FromArgb(color.A, color.R * 3 / 4, color.G * 3 / 4, color.B * 3 / 4)))
                        {
                            for (int d = depth; d > 0; d--)
                            {
                                g.FillPolygon(side, sector.Select(p => new PointF(p.X, p.Y + d)).ToArray());
                            }
                        }
                        using (SolidBrush top = new SolidBrush(color))
                        {
                            g.FillPolygon(top, sector.ToArray());
                        }
                    }
                    m_sectorAreas.Add(sector.Select(Point.Round).ToArray());

                    DrawLabel(g, i, cx, cy, ry, mid, color);
                    angle += sweep;
                }

                if (m_legend != null)
                {
                    m_legend.Draw(g, this);
                }
            }
        }

        private void DrawLabel(Graphics g, int i, float cx, float cy, float ry, double mid, Color sectorColor)
        {
            string text = PlainText(Fill(m_labelFormat, i));
            if (text.Trim().Length == 0)
            {
                return;
            }
            using (Font font = ToFont(m_labelStyle.FontName, m_labelStyle.FontSize))
            {
                SizeF size = g.MeasureString(text, font);
                float x = cx + (float)((m_r + m_labelPos) * Math.Cos(mid)), y = cy + (float)((ry + m_labelPos) * Math.Sin(mid)) - size.Height / 2;
                // side layout: labels left or right of the pie; circle layout: centred around it
                x = m_labelLayout == 0 ? (Math.Cos(mid) >= 0 ? x : x - size.Width) : x - size.Width / 2;
                if (m_labelStyle.Background != Transparent)
                {
                    using (SolidBrush back = new SolidBrush(m_labelStyle.Background == SameAsMainColor ? sectorColor : ToColor(m_labelStyle.Background)))
                    {
                        g.FillRectangle(back, x, y, size.Width, size.Height);
                    }
                }
                using (SolidBrush brush = new SolidBrush(ToColor(m_labelStyle.FontColor)))
                {
                    g.DrawString(text, font, brush, x, y);
                }
            }
        }
    }
}
