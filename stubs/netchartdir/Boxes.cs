// Stands in for ChartDirector's TextBox, LegendBox and DrawArea (netchartdir.dll), returned to the PieChart wrapper (Pridavex.SB.VSAInterop.ChartDirector):
// their calls are accepted and left out (the legend has no image map).
namespace ChartDirector
{
    public class TextBox
    {
        public void setBackground(int color, int edgeColor, int raisedEffect) { }
    }

    /// <summary>The rendered chart.</summary>
    public class DrawArea
    {
    }

    public class LegendBox
    {
        public void setBackground(int color, int edgeColor) { }
        public void setText(string text) { }
        /// <summary>
        /// Always empty here, where ChartDirector returns the legend's HTML image map.
        /// </summary>
        public string getHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY) { return ""; }
    }
}
