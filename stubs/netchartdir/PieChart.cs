// Stands in for ChartDirector's PieChart (netchartdir.dll), which Pridavex.SB.VSAInterop.ChartDirector.PieChart drives by
// reflection: a plain renderer (System.Drawing) that outlines the sectors it was given in a PNG of the requested size and
// writes an HTML image map with one <area> per sector. Title, labels, colours, legend, 3D depth, explode and anti-aliasing
// are accepted and left out.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ChartDirector
{
    public class PieChart
    {
        private readonly int m_width, m_height;
        private int m_x, m_y, m_r;
        private double[] m_data = new double[0];
        private string[] m_labels = new string[0];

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
        public void setLabelFormat(string formatString) { }
        public void setLabelLayout(int layoutMethod, int pos) { }
        public void set3D(int depth, double angle) { }
        public void set3D2(double[] depths, double angle) { }
        /// <summary>
        /// The start angle and direction are ignored: sectors always begin at 12 o'clock and run
        /// clockwise, whereas ChartDirector honours both.
        /// </summary>
        public void setStartAngle(double startAngle, bool clockWise) { }
        public void setAntiAlias(bool antiAliasShape, int antiAliasText) { }
        public void setExplode(int sectorNo, int distance) { }
        public void setExplodeGroup(int startSector, int endSector, int distance) { }
        public void setColors2(int paletteEntry, int[] colors) { }
        public TextBox setLabelStyle(string font, double fontSize, int fontColor) { return new TextBox(); }
        public TextBox addTitle2(int alignment, string text, string font, double fontSize) { return new TextBox(); }
        public LegendBox addLegend(int x, int y, bool vertical, string font, double fontSize) { return new LegendBox(); }
        /// <summary>
        /// A new DrawArea is returned without drawing anything, while ChartDirector's makeChart
        /// renders the chart; here the image is drawn only in makeTmpFile.
        /// </summary>
        public DrawArea makeChart() { return new DrawArea(); }

        public string makeTmpFile(string dirname)
        {
            string name = "cd" + Guid.NewGuid().ToString("N") + ".png";
            using (Bitmap image = new Bitmap(m_width, m_height))
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                foreach (Point[] sector in Sectors())
                {
                    // Sectors are only outlined in black on white, whereas ChartDirector fills
                    // them with colours.
                    g.DrawPolygon(Pens.Black, sector);
                }
                image.Save(Path.Combine(dirname, name), ImageFormat.Png);
            }
            return name;
        }

        public string getHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            StringBuilder map = new StringBuilder();
            List<Point[]> sectors = Sectors();
            for (int i = 0; i < sectors.Count; i++)
            {
                string coords = string.Join(",", sectors[i].Select(p => (p.X + offsetX) + "," + (p.Y + offsetY)).ToArray());
                string href = "";
                if (!string.IsNullOrEmpty(url))
                {
                    string query = Fill(queryFormat, i);
                    href = " href=\"" + url + (query.Length == 0 ? "" : (url.Contains("?") ? "&" : "?") + query) + "\"";
                }
                string extra = Fill(extraAttr, i);
                map.AppendFormat("<area shape=\"poly\" coords=\"{0}\"{1}{2}>", coords, href, extra.Length == 0 ? "" : " " + extra).Append('\n');
            }
            return map.ToString();
        }

        /// <summary>Each sector as a polygon: the centre and its rim, a point every 5 degrees or less, clockwise from 12 o'clock.</summary>
        private List<Point[]> Sectors()
        {
            int n = Math.Min(m_data.Length, m_labels.Length);
            double total = m_data.Take(n).Sum();
            List<Point[]> sectors = new List<Point[]>();
            double angle = -90;
            for (int i = 0; i < n; i++)
            {
                // with nothing to show, every sector gets an equal share
                double sweep = 360 * (total == 0 ? 1.0 / n : m_data[i] / total);
                int steps = Math.Max(1, (int)Math.Ceiling(sweep / 5));
                List<Point> sector = new List<Point> { new Point(m_x, m_y) };
                for (int s = 0; s <= steps; s++)
                {
                    double a = (angle + sweep * s / steps) * Math.PI / 180;
                    sector.Add(new Point(m_x + (int)Math.Round(m_r * Math.Cos(a)), m_y + (int)Math.Round(m_r * Math.Sin(a))));
                }
                sectors.Add(sector.ToArray());
                angle += sweep;
            }
            return sectors;
        }

        /// <summary>Replaces {label}, {value}, {percent} and {sector} with sector i's values.</summary>
        private string Fill(string format, int i)
        {
            double total = m_data.Take(Math.Min(m_data.Length, m_labels.Length)).Sum();
            double percent = total == 0 ? 0 : 100 * m_data[i] / total;
            return (format ?? "").Replace("{label}", m_labels[i])
                .Replace("{value}", m_data[i].ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{percent}", percent.ToString("0.##", CultureInfo.InvariantCulture))
                .Replace("{sector}", i.ToString(CultureInfo.InvariantCulture));
        }
    }
}
