// Stands in for ChartDirector's TextBox, LegendBox and DrawArea (netchartdir.dll), returned to 004's PieChart wrapper.
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace ChartDirector
{
    public class TextBox
    {
        internal string FontName;
        internal double FontSize;
        internal int FontColor;
        internal int Background = PieChart.Transparent;
        internal string Text;

        internal TextBox(string font, double fontSize, int fontColor)
        {
            FontName = font;
            FontSize = fontSize;
            FontColor = fontColor;
        }

        public void setBackground(int color, int edgeColor, int raisedEffect)
        {
            Background = color;
        }
    }

    /// <summary>The rendered chart.</summary>
    public class DrawArea
    {
        internal Bitmap Image;

        internal DrawArea(Bitmap image)
        {
            Image = image;
        }
    }

    public class LegendBox
    {
        private readonly int m_x, m_y;
        private readonly bool m_vertical;
        private readonly string m_font;
        private readonly double m_fontSize;
        private int m_background = PieChart.Transparent, m_edge = PieChart.Transparent;
        private string m_text = "{label}";
        private PieChart m_chart;
        private readonly List<Rectangle> m_entries = new List<Rectangle>();

        internal LegendBox(int x, int y, bool vertical, string font, double fontSize)
        {
            m_x = x;
            m_y = y;
            m_vertical = vertical;
            m_font = font;
            m_fontSize = fontSize;
        }

        public void setBackground(int color, int edgeColor) { m_background = color; m_edge = edgeColor; }
        public void setText(string text) { m_text = text; }

        public string getHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            StringBuilder map = new StringBuilder();
            for (int i = 0; i < m_entries.Count; i++)
            {
                Rectangle r = m_entries[i];
                string coords = string.Format("{0},{1},{2},{3}", r.Left + offsetX, r.Top + offsetY, r.Right + offsetX, r.Bottom + offsetY);
                map.Append(m_chart.Area("rect", coords, url, queryFormat, extraAttr, i)).Append('\n');
            }
            return map.ToString();
        }

        /// <summary>Draws one entry (colour key and text) per sector and keeps where each went for the image map.</summary>
        internal void Draw(Graphics g, PieChart chart)
        {
            m_chart = chart;
            m_entries.Clear();
            using (Font font = PieChart.ToFont(m_font, m_fontSize))
            {
                int x = m_x + 4, y = m_y + 4, key = (int)font.GetHeight(g) - 4, right = x, bottom = y;
                for (int i = 0; i < chart.SectorCount; i++)
                {
                    string text = PieChart.PlainText(chart.Fill(m_text, i));
                    Size size = Size.Ceiling(g.MeasureString(text, font));
                    Rectangle entry = new Rectangle(x, y, key + 4 + size.Width, size.Height);
                    m_entries.Add(entry);
                    right = System.Math.Max(right, entry.Right);
                    bottom = System.Math.Max(bottom, entry.Bottom);
                    if (m_vertical) { y += size.Height + 2; } else { x += entry.Width + 8; }
                }
                Rectangle box = new Rectangle(m_x, m_y, right - m_x + 4, bottom - m_y + 4);
                using (SolidBrush back = new SolidBrush(PieChart.ToColor(m_background)))
                using (Pen edge = new Pen(PieChart.ToColor(m_edge)))
                {
                    g.FillRectangle(back, box);
                    g.DrawRectangle(edge, box);
                }
                for (int i = 0; i < m_entries.Count; i++)
                {
                    Rectangle entry = m_entries[i];
                    using (SolidBrush keyBrush = new SolidBrush(PieChart.ToColor(chart.SectorColor(i))))
                    {
                        g.FillRectangle(keyBrush, entry.X, entry.Y + (entry.Height - key) / 2, key, key);
                    }
                    g.DrawString(PieChart.PlainText(chart.Fill(m_text, i)), font, Brushes.Black, entry.X + key + 4, entry.Y);
                }
            }
        }
    }
}
