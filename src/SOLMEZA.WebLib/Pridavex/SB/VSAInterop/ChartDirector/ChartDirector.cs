using System;

namespace Pridavex.SB.VSAInterop.ChartDirector
{
	/// <summary>
	/// Wraps the ChartDirector PieChart class, which is loaded at run time from the
	/// netchartdir assembly.
	/// </summary>
	public class PieChart
	{
        /// <summary>
        /// Every method below is forwarded by name to m_wrapper as a string. A misspelled name or
        /// argument types the target does not accept fail only at run time, never at compile time.
        /// </summary>
        private System.Type m_pieChartType;
        private object m_wrapper;

        public PieChart(int w, int h)
		{
            // Assembly.Load throws when netchartdir cannot be resolved, so a missing chart library
            // surfaces here, when the chart is constructed.
            var netchartdirAssembly = System.Reflection.Assembly.Load("netchartdir");
            // throwOnError is false and ignoreCase is true, so an absent type returns null instead
            // of throwing; hence the explicit check.
            m_pieChartType = netchartdirAssembly.GetType("ChartDirector.PieChart", false, true);
            if (m_pieChartType == null)
                throw new Exception("ChartDirector.PieChart not found");

            // w and h are boxed as int. CreateInstance must find a constructor accepting them or
            // it throws.
            m_wrapper = Activator.CreateInstance(m_pieChartType, w, h);
		}

		/// <summary>
		/// <para>Adds a legend box to the pie chart.</para>
		/// </summary>
		/// <param name="x">The x coordinate of the legend box.</param>
		/// <param name="y">The y coordinate of the legend box.</param>
		/// <param name="vertical">Whether the layout of the legend box should be veritcal or
		/// horizontal</param>
		/// <param name="font">The font to use for the legend.</param>
		/// <param name="fontSize">The font size.</param>
		/// <returns>A LegendBox object that represents the legend box created.</returns>
		public LegendBox addLegend(int x, int y, bool vertical, string font, double fontSize)
		{
			// The boxed argument types follow this method's parameters: fontSize is declared
			// double, so an int from a caller arrives as a double. The returned object is wrapped
			// without a type or null check.
			return new LegendBox(Utilities.ReflectionUtilities.CallMethod(m_wrapper, "addLegend", 
			    x, y, vertical, font, fontSize));
		}

		/// <summary>
		/// <para>Adds a title to the pie chart at the specified alignment position.</para>
		/// </summary>
		/// <param name="alignment">The alignment position of the title.</param>
		/// <param name="text">The title text.</param>
		/// <param name="font">The font for the title text.</param>
		/// <param name="fontSize">The font size to use for the title.</param>
		/// <returns>A TextBox object that represents the title.</returns>
		public TextBox addTitle2(int alignment, string text, string font, double fontSize)
		{
			// Same as addLegend: the result is wrapped in a TextBox as returned, with no check.
			return new TextBox(Utilities.ReflectionUtilities.CallMethod(m_wrapper, "addTitle2", 
			    alignment, text, font, fontSize));
		}

		/// <summary>
		/// <para>Gets the image map for the pie chart as an HTML string.</para>
		/// </summary>
		/// <param name="url">The target URL for a hot spot on the pie chart.</param>
		/// <param name="queryFormat">The format of the query string to be appended to the URL.</param>
		/// <param name="extraAttr">Additional attributes to be added to the image map areas.</param>
		/// <param name="offsetX">The x coordinate offset of the image map relative to the
		/// top left corner of the image.</param>
		/// <param name="offsetY">The y coordinate offset of the image map relative to the 
		/// top left corner of the image.</param>
		/// <returns>The image map as an HTML string.</returns>
		public string getHTMLImageMap(string url, string queryFormat, string extraAttr, 
		    int offsetX, int offsetY)
		{
			// Convert.ToString turns a null result into an empty string, so callers never receive
			// null from this method.
			return Convert.ToString(Utilities.ReflectionUtilities.CallMethod(m_wrapper, 
			    "getHTMLImageMap", url, queryFormat, extraAttr, offsetX, offsetY));
		}

		/// <summary>
		/// <para>Draws and renders the pie chart in memory.</para>
		/// </summary>
		/// <returns>A DrawArea object that represents the pie chart created.</returns>
		public DrawArea makeChart()
		{
			// DrawArea only holds the result; it forwards no further calls.
			return new DrawArea(Utilities.ReflectionUtilities.CallMethod(m_wrapper, "makeChart"));
		}

		/// <summary>
		/// <para>Stores the chart image in a temporary file in the given directory and
		/// returns its file name.</para>
		/// </summary>
		/// <param name="dirname">The directory in which to store the image.</param>
		/// <returns>A string to indicate the file name.</returns>
		public string makeTmpFile(string dirname)
		{
			// As with getHTMLImageMap, a null result comes back as an empty string.
			return Convert.ToString(Utilities.ReflectionUtilities.CallMethod(m_wrapper, "makeTmpFile", dirname));
		}

		/// <summary>
		/// <para>Configures the pie chart to a 2.5D view with a vertical thickness.</para>
		/// </summary>
		/// <param name="depth">The vertical thickness in pixels.</param>
		/// <param name="angle">The view angle in degrees.</param>
		public void set3D(int depth, double angle)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "set3D", depth, angle);
		}

		/// <summary>
		/// <para>Configures the pie chart to a 2.5D view, with a separate thickness for
		/// each sector.</para>
		/// </summary>
		/// <param name="depths">The vertical thickness of the sectors in pixels.</param>
		/// <param name="angle">The view angle in degrees.</param>
		public void set3D2(double[] depths, double angle)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "set3D2", depths, angle);
		}

		/// <summary>
		/// <para>This method controls anti-aliasing of shapes and text.</para>
		/// </summary>
		/// <param name="antiAliasShape">Whether to enable anti-aliasing for shapes.</param>
		/// <param name="antiAliasText">The anti-aliasing mode for text, such as
		/// Chart.NoAntiAlias, Chart.AntiAlias or Chart.AutoAntiAlias.</param>
		public void setAntiAlias(bool antiAliasShape, int antiAliasText)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setAntiAlias", 
			    antiAliasShape, antiAliasText);
		}

		/// <summary>
		/// <para>Sets the colors used by the pie chart.</para>
		/// </summary>
		/// <param name="paletteEntry">The palette entry at which to start setting the colors.</param>
		/// <param name="colors">The new colors used by the pie chart.</param>
		public void setColors2(int paletteEntry, int[] colors)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setColors2", paletteEntry, colors);
		}

		/// <summary>
		/// <para>Used to set the data and labels used to construct a pie chart.</para>
		/// </summary>
		/// <param name="data">An array of numbers for the values of the sectors.</param>
		/// <param name="labels">An array of strings to label the sectors.</param>
		public void setData(double[] data, string[] labels)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setData", data, labels);
		}

		/// <summary>
        /// <para>Explodes a sector, separating it from the rest of the pie.</para>
		/// </summary>
		/// <param name="sectorNo">The sector to explode. The first sector has index 0.</param>
		/// <param name="distance">Specifies the distance between the exploded sector and
		/// the pie center.</param>
		public void setExplode(int sectorNo, int distance)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setExplode", sectorNo, distance);
		}

		/// <summary>
        /// <para>Explodes a range of sectors together.</para>
		/// </summary>
		/// <param name="startSector">The first sector to explode.</param>
		/// <param name="endSector">The last sector to explode.</param>
		/// <param name="distance">Specifies the distance between the exploded sectors and the pie
		/// center.</param>
		public void setExplodeGroup(int startSector, int endSector, int distance)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setExplodeGroup", startSector, 
			    endSector, distance);
		}

		/// <summary>
		/// <para>Sets the format used to format the sector labels.</para>
		/// </summary>
		/// <param name="formatString">A string that contains format control characters.</param>
		public void setLabelFormat(string formatString)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setLabelFormat", formatString);
		}

		/// <summary>
		/// <para>This method controls where the labels will be placed.</para>
		/// </summary>
		/// <param name="layoutMethod">Specifies the label layout method, such as
		/// Chart.SideLayout or Chart.CircleLayout.</param>
		/// <param name="pos">Specifies the label position for the chosen layout method.</param>
		public void setLabelLayout(int layoutMethod, int pos)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setLabelLayout", layoutMethod, pos);
		}

		/// <summary>
		/// <para>Sets the font, font size and font color of the sector label.</para>
		/// </summary>
		/// <param name="font">The font to use for the label.</param>
		/// <param name="fontSize">The font size to use.</param>
		/// <param name="fontColor">The color of the font.</param>
		/// <returns>A Textbox object representing the customized label.</returns>
		public TextBox setLabelStyle(string font, double fontSize, int fontColor)
		{
			// fontColor is passed as an int, so the color must already be in the numeric form the
			// chart library expects.
			return new TextBox(Utilities.ReflectionUtilities.CallMethod(m_wrapper, 
			    "setLabelStyle", font, fontSize, fontColor));
		}

		/// <summary>
		/// <para>Sets the center and radius of the pie.</para>
		/// </summary>
		/// <param name="x">The x coordinate of the pie center.</param>
		/// <param name="y">The y coordinate of the pie center.</param>
		/// <param name="r">The radius of the pie.</param>
		public void setPieSize(int x, int y, int r)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setPieSize", x, y, r);
		}

		/// <summary>
		/// <para>Sets the angle at which the first sector starts and the drawing direction.</para>
		/// </summary>
		/// <param name="startAngle">The starting angle.</param>
		/// <param name="clockWise">Whether the chart should be drawn in a clockwise or 
		/// anti-clockwise direction.</param>
		public void setStartAngle(double startAngle, bool clockWise)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setStartAngle", 
			    startAngle, clockWise);
		}
	}

	/// <summary>
	/// Wraps a ChartDirector LegendBox.
	/// </summary>
	public class LegendBox
	{
        private object m_wrapper;

		public LegendBox()
		{
            // Unlike PieChart, the type is located through FindType rather than loaded from the
            // assembly by name. A null result means it was not found.
            var type = Utilities.ReflectionUtilities.FindType("netchartdir.ChartDirector.LegendBox");
            if (type == null)
                throw new Exception("ChartDirector.LegendBox not found");
            m_wrapper = Activator.CreateInstance(type);
		}

		/// <summary>
		/// Used for objects returned by PieChart.addLegend. A wrong object is not detected here,
		/// only when a forwarded call fails.
		/// </summary>
		public LegendBox(object wrapper)
		{
		    m_wrapper = wrapper;
		}

		/// <summary>
		/// <para>Gets the image map for the symbols in the legend box as an HTML string.</para>
		/// </summary>
		/// <param name="url">The target URL for a hot spot in the legend box.</param>
		/// <param name="queryFormat">The format of the query string to be appended to the URL.</param>
		/// <param name="extraAttr">Additional attributes to be added to the &lt;AREA&gt; tag.</param>
		/// <param name="offsetX">The x coordinate offset of the image map relative to the top left 
        /// corner of the image.</param>
		/// <param name="offsetY">The y coordinate offset of the image map relative to the top left corner of the image.</param>
		/// <returns>The image map as an HTML string.</returns>
		public string getHTMLImageMap(string url, string queryFormat, string extraAttr, 
		    int offsetX, int offsetY)
		{
			return Convert.ToString(Utilities.ReflectionUtilities.CallMethod(m_wrapper, 
			    "getHTMLImageMap", url, queryFormat, extraAttr, offsetX, offsetY));
		}

		/// <summary>
		/// <para>Sets the background color of the legend box.</para>
		/// </summary>
		/// <param name="color">The fill color of the background.</param>
		/// <param name="edgeColor">The border color of the background.</param>
		public void setBackground(int color, int edgeColor)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setBackground", color, edgeColor);
		}

		/// <summary>
		/// <para>Sets the text of the legend box.</para>
		/// </summary>
		/// <param name="text">The text to use.</param>
		public void setText(string text)
		{
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setText", text);
		}
	}

	/// <summary>
	/// Wraps a ChartDirector DrawArea.
	/// </summary>
	public class DrawArea
	{
        private object m_wrapper;

        /// <summary>
        /// Holds whatever makeChart returned; nothing is forwarded through it.
        /// </summary>
        public DrawArea(object wrapper)
		{
            m_wrapper = wrapper;
		}
	}

	/// <summary>
	/// Wraps a ChartDirector TextBox.
	/// </summary>
	public class TextBox
	{
        private object m_wrapper;

        /// <summary>
        /// Built from addTitle2 and setLabelStyle results, so both title and label styling go
        /// through this wrapper.
        /// </summary>
        public TextBox(object wrapper)
		{
            m_wrapper = wrapper;
		}

		/// <summary>
		/// <para>Sets the background color, border color and 3D border effect of the text box.</para>
		/// </summary>
		/// <param name="color">The background color.</param>
		/// <param name="edgeColor">The border color.</param>
		/// <param name="raisedEffect">The depth of the 3D border effect.</param>
		public void setBackground(int color, int edgeColor, int raisedEffect)
		{
			// All three values are boxed as int, matching the declared parameters.
			Utilities.ReflectionUtilities.CallMethod(m_wrapper, "setBackground", 
			    color, edgeColor, raisedEffect);
		}
	}
}
