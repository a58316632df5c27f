/*
 * Renders a pie chart from request parameters, either as a PNG image or as the HTML image-map text
 * for that image, chosen by the "output" parameter. ThisPie builds the chart once per request and
 * caches it in HttpContext.Current.Items, together with the parsed slices and the legend, so the
 * image path and the map path both work from one chart object. Slices pairs the label, color and
 * count parameters into Slice values. CreatePie then applies layout, label, 3D, angle, data and
 * explode settings, read through virtual properties with fallbacks that subclasses can override.
 * The legend exists only after ThisPie has built the chart, so it must be read after ThisPie.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Pridavex.SB.VSAInterop.Utilities;
using Pridavex.Utility.Globalization;
using System.IO;

namespace Pridavex.SB.VSAInterop.ChartDirector
{
	/// <summary>
	/// Subclasses must supply ImagePrefix and may override LoadPieData or any of the defaulted
	/// properties to change how the chart is built.
	/// </summary>
	public abstract class PieChartRequest : HttpHandler
	{
		/// <summary>
		/// These keys index the per-request cache in HttpContext.Current.Items, so cached values
		/// last across calls within one request and no longer.
		/// </summary>
		private static string PieChartAccessKey = "pieChart";
		private static string SlicesAccessKey = "slices";
		private static string LegendAccessKey = "LegendAccessKey";

		//These m_default strings will vary with culture name, which gets provided by Xlate.GetCultureName
		//Example output of Xlate.GetCultureName() => "en-US", "pi-S", "zh-TW"
		private string m_defaultNormalFont;
		/// <summary>
		/// Both font fields are filled lazily on first read and then reused for the life of this
		/// handler instance, so the culture seen on that first read decides them.
		/// </summary>
		private string m_defaultBoldFont;

		//Let's the client specify a unqiue prefix to help prevent image file-name collisions
		protected abstract string ImagePrefix { get; }

		//Let's the concrete class set/reset fields in the HttpContext.Current.Items as necessary
		//Default is to do nothing.
		protected virtual void LoadPieData()
		{
		}

		public override void ProcessRequest(HttpContext context)
		{
			// Any value other than "map", including no value at all, produces the PNG.
			if (GetStringParam("output") == "map")
			{
				ProcessImageMap(context);
			}
			else
			{
				ProcessImage(context);
			}
		}

		public void ProcessImageMap(HttpContext context)
		{
			context.Response.ContentType = "text/plain";

			//Generating the Pie and saving the image.
			PieChart c = ThisPie;
			// makeChart lays the chart out so that the sector coordinates exist before the image
			// map is taken from it.
			c.makeChart();

			//Setting the jQuery style params
			string imageMapLinkUrl = this.ImageMapLinkUrl;
			string imageMapLinkParamFormat = this.ImageMapLinkParamFormat;
			string imageMapExtraAttrFormat = this.ImageMapExtraAttrFormat;

			// The default attribute format is built only when no extraAttrFormat is supplied; a
			// supplied format is used as is, and the onclick, onmousein and onmouseout values are
			// then ignored. Example: onclick=showSlice gives title='{label} ({value})'
			// onclick='showSlice(event, "{label}", {sector}, {value}, {percent})' href='#'.
			if (String.IsNullOrEmpty(imageMapExtraAttrFormat))
			{
				imageMapExtraAttrFormat = "title='{label} ({value})'";

				string onclickVal = this.OnClick;
				if (!String.IsNullOrEmpty(onclickVal))
				{
					imageMapExtraAttrFormat += " onclick='" + onclickVal + "(event, \"{label}\", {sector}, {value}, {percent})'";
					imageMapExtraAttrFormat += " href='#'";
				}

				string onmouseinVal = this.OnMouseIn;
				if (!String.IsNullOrEmpty(onmouseinVal))
				{
					imageMapExtraAttrFormat += " onmouseover='" + onmouseinVal + "(event, \"{label}\", {sector}, {value}, {percent})'";
				}

				string onmouseoutVal = this.OnMouseOut;
				if (!String.IsNullOrEmpty(onmouseoutVal))
				{
					imageMapExtraAttrFormat += " onmouseout='" + onmouseoutVal + "(event, \"{label}\", {sector}, {value}, {percent})'";
				}

			}

			int xOffset = this.XOffset;
			int yOffset = this.YOffset;
			string exportedImageMap = c.getHTMLImageMap(imageMapLinkUrl, imageMapLinkParamFormat, imageMapExtraAttrFormat, xOffset, yOffset);
			context.Response.Write(exportedImageMap);


			//now serialize the legend. The xOffset/yOffset here may differ from those for the pie chart because
			// we may be in a context where there is a header above the legend
			LegendBox legend = Legend;
			// Legend is non-null only when CreatePie ran with LegendEnabled, because that is where
			// it gets stored; reading ThisPie above ensures CreatePie has run for this request.
			if (legend != null)
			{
				//clear the url and link params like we did for the pie (empty url and param means we won't 
				//be redirecting anywhere if somebody clicks on the legend). But it is still installed in 
				//a context where the tooltip attribute string format is available. Seems best and convenient
				//that folks have access to that because it gets so very other much cluttered up.
				string legendImageMapLinkUrl = this.ImageMapLegendLinkUrl;
				string legendImageMapLinkParamFormat = this.ImageMapLegendLinkParamFormat;
				// The pie attribute format built above is a local variable, so the legend gets
				// only legendExtraAttrFormat or, if that is absent, the raw extraAttrFormat value.
				string legendExtraAttrFormat = this.ImageMapLegendExtraAttrFormat;

				int legendXOffset = this.LegendXOffset;
				int legendYOffset = this.LegendYOffset;


				string legendImageMap = legend.getHTMLImageMap(legendImageMapLinkUrl, legendImageMapLinkParamFormat, legendExtraAttrFormat, legendXOffset, legendYOffset);

				// A newline separates the pie map from the legend map in the plain-text response.
				context.Response.Write("\n");
				context.Response.Write(legendImageMap);
			}
		}

		public void ProcessImage(HttpContext context)
		{
			context.Response.ContentType = "image/png";

			string imagesFolder = context.Server.MapPath("/images/chartImages/");
			// The chart image is generated into a subfolder named by the image prefix.
			string imagePrefixFolder = Path.Combine(imagesFolder, this.ImagePrefix);
			// The folder is created on demand so the first request for a new prefix can still
			// write its file.
			if (!Directory.Exists(imagePrefixFolder))
			{
				Directory.CreateDirectory(imagePrefixFolder);
			}

			// We will use a temporary file for the chart image.
			string pieChartFileName = this.ThisPie.makeTmpFile(imagePrefixFolder);
			// The name returned by makeTmpFile is combined with the folder to form the path whose
			// contents are streamed as the response body.
			context.Response.WriteFile(Path.Combine(imagePrefixFolder,pieChartFileName));
		}

		public PieChart ThisPie
		{
			get
			{
				// The first read in a request runs LoadPieData and CreatePie and stores the chart;
				// later reads in the same request return that same object, so its settings are
				// fixed once it is built.
				if (HttpContext.Current.Items.Contains(PieChartAccessKey))
				{
					return (PieChart)HttpContext.Current.Items[PieChartAccessKey];
				}
				else
				{
					// LoadPieData must run before Slices is read, because Slices returns whatever
					// Items already holds under its key.
					LoadPieData();
					PieChart pie = CreatePie(Slices);
					HttpContext.Current.Items[PieChartAccessKey] = pie;
					return pie;
				}
			}
		}

		public virtual List<Slice> Slices
		{
			get
			{
				if (HttpContext.Current.Items.Contains(SlicesAccessKey))
				{
					return (List<Slice>)HttpContext.Current.Items[SlicesAccessKey];
				}
				else
				{
					// Slices are rebuilt only when none are cached for this request, and the
					// result is cached even when it is empty.
					List<Slice> slices = new List<Slice>();

					string[] labels = DataLabels;
					string[] colors = DataColors;
					string[] counts = DataCounts;

					// Labels or counts beyond the length of the shorter list are dropped; colors
					// are not counted here and are passed to GetColorInts together with that
					// length.
					int lengths = Math.Min(labels.Length, counts.Length);
					
					int[] theColorInts = GetColorInts(colors, lengths);

					for (int i = 0; i < lengths; i++)
					{
						string label = labels[i];
						int color = theColorInts[i];
						string countAsString = counts[i];

						double count = 0;
						// A count that fails to parse is left at 0 by TryParse, so it yields a
						// zero-sized slice rather than an error.
						double.TryParse(countAsString, out count);

						// Slices with an empty label are skipped, so slice positions can shift
						// away from parameter positions. Example: labels A, (empty), C with counts
						// 5, x, 7 give two slices, A with 5 at index 0 and C with 7 at index 1.
						if(! String.IsNullOrEmpty(label))
						{
							Slice slice = new Slice(label, color, count);
							slices.Add(slice);
						}
					}
					HttpContext.Current.Items[SlicesAccessKey] = slices;

					return slices;
				}
			}
		}

		/// <summary>
		/// Legend has no backing field; it reads and writes Items, so it returns null until
		/// CreatePie stores a legend in the current request.
		/// </summary>
		public LegendBox Legend
		{
			get 
			{
				if (HttpContext.Current.Items.Contains(LegendAccessKey))
				{
					return (LegendBox) HttpContext.Current.Items[LegendAccessKey];
				}
				return null;
			}
			set
			{
				HttpContext.Current.Items[LegendAccessKey] = value;
			}
		}

		#region culture

		protected string DefaultNormalFont
		{
			get
			{
				if (m_defaultNormalFont == null)
				{	
					string cultureName = Xlate.GetCultureName();
					// Cultures starting with "zh-" get mingliu.ttc, and every other culture gets
					// arialuni.ttf.
					if (cultureName.StartsWith("zh-"))
					{
						m_defaultNormalFont = "mingliu.ttc";
					}
					else
					{
						m_defaultNormalFont = "arialuni.ttf";
					}
				}
				return m_defaultNormalFont;
			}
		}

		protected string DefaultBoldFont
		{
			get
			{
				if (m_defaultBoldFont == null)
				{	
					string cultureName = Xlate.GetCultureName();

					// "en-" gets arialbd.ttf, "zh-" gets mingliu.ttc, and any other culture falls
					// through to the string arialuni.ttf Bold.
					if (cultureName.StartsWith("en-"))
					{
						m_defaultBoldFont = "arialbd.ttf";
					}
					else if (cultureName.StartsWith("zh-"))
					{
						m_defaultBoldFont = "mingliu.ttc";
					}
					else
					{
						m_defaultBoldFont = "arialuni.ttf Bold";
					}
				}
				
				return m_defaultBoldFont;
			}
		}

		#endregion

		/// <summary>
		/// Builds the chart from the slice list in a fixed order: size, title, legend and label
		/// style first, then 3D depth, start angle, data and colors, then explosions and
		/// antialiasing.
		/// </summary>
		private PieChart CreatePie(List<Slice> slices)
		{
			HttpRequest request = HttpContext.Current.Request;

			int width = this.ImageWidth;
			int height = this.ImageHeight;

			bool hasLegend = this.LegendEnabled;
			string legendCorner = this.LegendCorner;

			#region Create a PieChart object

			PieChart c = new PieChart(width,height);
			#endregion

			#region Default Pie settings
			// The center and radius fall back to values derived from the image size minus the
			// legend width; PieCenterX, PieCenterY and PieRadius show the numbers.
			c.setPieSize(PieCenterX, PieCenterY, PieRadius); 

			// label
			string imageLabel = this.ChartLabel;
			if (imageLabel != null)
			{
				c.addTitle2(Chart.Top, imageLabel, ChartLabelFont, ChartLabelFontSize);
			}

			// Assigning the new legend to this.Legend caches it in Items, and that cache is how
			// ProcessImageMap finds it later.
			if (hasLegend)
			{
				LegendBox legend = this.Legend = c.addLegend(LegendX, LegendY, LegendIsVertical, LegendFont, LegendFontSize); 
				legend.setBackground(LegendBackgroundColor, LegendBorderColor); 
				legend.setText(LegendLabelFormat);

				// No label background and no border.
				c.setLabelStyle(LabelFont, LabelFontSize, LabelFontColor).setBackground(
					Chart.Transparent, Chart.Transparent, 0); 
			}
			else
			{
				// Label background in the sector color, raised, no border.
				c.setLabelStyle(LabelFont, LabelFontSize, LabelFontColor).setBackground(
					Chart.SameAsMainColor, Chart.Transparent, 1); 
			}

			// Any labelLayout value other than "side" selects the circular layout.
			c.setLabelLayout((LabelLayout == "side") ? Chart.SideLayout : Chart.CircleLayout,
							LabelPosition);
			#endregion

			#region 3D Effect
			string[] theDepths = this.Depths;
			// With at most one "d" value, a single depth from Depth applies to every sector, and a
			// depth of 0 leaves the chart flat; two or more values switch to per-sector depths.
			if (theDepths.Length <= 1)
			{
				int depth = this.Depth;
				if (depth != 0)
				{
					c.set3D(depth, this.Angle);
				}
			}
			else
			{
				int defaultdepth = this.DefaultDepth;
				List<double> theDepthDoubles = new List<double>();
				for (int i = 0; i < slices.Count; i++)
				{
					// Per-sector depths line up with the filtered slice list, not with the raw
					// label parameters, and missing, blank or unparsable entries use DefaultDepth.
					// Example: d=10,,x with four slices and defaultDepth 15 gives 10, 15, 15, 15.
					string depthStr = (theDepths.Length > i) ? theDepths[i] : null;
					double sliceDepth = defaultdepth;

					if (!String.IsNullOrEmpty(depthStr))
					{
						// TryParse sets sliceDepth to 0 on failure, so the default has to be
						// restored here.
						if (! Double.TryParse(depthStr, out sliceDepth))
						{
							sliceDepth = defaultdepth;
						}
					}
					theDepthDoubles.Add(sliceDepth);
				}
				c.set3D2(theDepthDoubles.ToArray(), this.Angle);
			}
			#endregion

			#region StartAngle
			double startAngle = this.StartAngle;
			// A zero start angle skips setStartAngle entirely, so Clockwise takes effect only when
			// startAngle is nonzero.
			if (startAngle != 0.0)
			{
				c.setStartAngle(startAngle, (Clockwise));
			}
			#endregion

			#region Data
			List<string> labelsList = new List<string>();
			List<double> countsList = new List<double>();
			List<int> colorsList = new List<int>();
			double totalCount = 0;
			foreach (Slice slice in slices)
			{
				labelsList.Add(slice.label);
				countsList.Add(slice.count);
				colorsList.Add(slice.color);
				totalCount += slice.count;
			}

			// When the counts total zero and fadeOnZero is on, each color's top byte is scaled by
			// FadeOnZeroBy.
			if((totalCount == 0) && FadeOnZero)
			{
				colorsList = colorsList.ConvertAll<int>(
				( (int color) => {
							int a = (color >> 24) & 0xff;
							// An alpha byte of 0 is treated as 255 before scaling, so such colors
							// still end up with a nonzero top byte.
							if(a == 0)
							{
								a = 255;
							}
							int subtractTransparency = (int)(a * FadeOnZeroBy);
							// The scaled value replaces the top byte while the low 24 bits are
							// kept. Example: 0x00FF0000 has alpha 0, taken as 255; times 0.8 gives
							// 204 (0xCC), so the result is 0xCCFF0000. For 0x40123456, 64 times
							// 0.8 truncates to 51 (0x33), giving 0x33123456.
							int faded = (subtractTransparency << 24) + (color & 0xffffff);
							return faded;
							}
				));
			}
			

			c.setData(countsList.ToArray(), labelsList.ToArray()); 
			c.setColors2(Chart.DataColor, colorsList.ToArray());

			// With a zero total, the sector labels use LabelFormatWhenNoData, which falls back to
			// two spaces, instead of the value format.
			if (totalCount == 0)
			{
				c.setLabelFormat(this.LabelFormatWhenNoData);
			}
			else
			{
				c.setLabelFormat(this.LabelFormat);
			}
			#endregion

			#region Explode Sectors
			// ExplodeAll uses the raw label parameters, so entries whose labels were dropped from
			// the slices match nothing and are skipped by the -1 check.
			string[] explodes = this.ExplodeAll ? DataLabels : Explodes;

			int explodeBy = this.ExplodeBy;
			foreach (string explode in explodes)
			{
				// Each entry may be a numeric position or a label (see Slice.IndexOf), and the
				// per-sector amount comes from ExplodeSliceBy, keyed by the entry text exactly as
				// given.
				int index = Slice.IndexOf(explode, slices);
				if (index != -1)
				{
					c.setExplode(index, ExplodeSliceBy(explode));
				}
			}

			foreach (string explodeGroup in ExplodeGroups)
			{
				// A group is written as first-last, such as "0-2" or "North-South"; only the first
				// and last dash-separated parts are used, a group without a dash is ignored, and
				// every group shares ExplodeBy.
				string[] indices = explodeGroup.Split(new[] {'-'});
				if (indices.Length > 1)
				{
					int index1 = Slice.IndexOf(indices[0], slices);
					int index2 = Slice.IndexOf(indices[indices.Length - 1], slices);

					c.setExplodeGroup(index1, index2, explodeBy);
				}
			}
			#endregion

			c.setAntiAlias(this.AntialiasShape, this.AntialiasText);

			return c;
		}

		/// <summary>
		/// One sector's label, packed color integer and count; it is a struct, so list entries are
		/// copied by value.
		/// </summary>
		public struct Slice
		{
			public string label;
			public int color;
			public double count;

			public Slice(string label, int color, double count)
			{
				this.label = label;
				this.color = color;
				this.count = count;
			}

			//0 based. can return -1
			public static int IndexOf(string indexOrLabel, List<Slice> slices)
			{
				int result = -1;
				
				// Numeric text is taken directly as a position, even past the slice count; other
				// text finds the first slice with that exact label. Example: "2" yields 2, and
				// "North" yields the index of the slice labeled North, or -1 if there is none.
				if(! int.TryParse(indexOrLabel, out result))
				{
					result = slices.FindIndex( (Slice s)=>{ return s.label == indexOrLabel; });
				}
				
				return result;
			}
			
		}

		#region DefaultArgs

		public virtual double Angle
		{
			get { return GetDoubleParam("angle", 60); }
		}

		public virtual int AntialiasText
		{
			get { return GetIntParam("antialiasText", Chart.AntiAlias); }
		}

		public virtual bool AntialiasShape
		{
			get { return GetBoolParam("antialiasShape", true); }
		}

		public virtual String ChartLabel
		{
			get { return GetStringParam("chartLabel", null); }
		}

		public virtual String ChartLabelFont
		{
			get { return GetStringParam("chartLabelFont", this.DefaultBoldFont); }
		}

		public virtual int ChartLabelFontSize
		{
			get { return GetIntParam("chartLabelFontSize", 10); }
		}

		public virtual bool Clockwise
		{
			get { return GetBoolParam("clockwise", true); }
		}

		public virtual String[] DataLabels
		{
			get { return GetMultiStringParam("label"); }
		}

		public virtual String[] DataColors
		{
			get { return GetMultiStringParam("color"); }
		}

		public virtual String[] DataCounts
		{
			get { return GetMultiStringParam("count"); }
		}

		public virtual int DefaultDepth
		{
			get { return GetIntParam("defaultDepth", 15); }
		}

		/// <summary>
		/// Depth and Depths share the "d" parameter: Depth reads it as a single int, and Depths
		/// reads the full list.
		/// </summary>
		public virtual int Depth 
		{
			get { return GetIntParam("d", this.DefaultDepth); }
		}

		public virtual String[] Depths
		{
			get { return GetMultiStringParam("d"); }
		}

		public virtual bool ExplodeAll
		{
			get { return GetBoolParam("explodeAll", false); }
		}

		public virtual int ExplodeBy
		{
			get { return GetIntParam("explodeBy", 1); }
		}

		/// <summary>
		/// The per-slice explode amount is read from "explodeBy-" plus the slice text, such as
		/// explodeBy-North, falling back to ExplodeBy.
		/// </summary>
		public virtual int ExplodeSliceBy(string slice)
		{
			return GetIntParam("explodeBy-" + slice, this.ExplodeBy); 
		}

		public virtual String[] Explodes
		{
			get { return GetMultiStringParam("explode"); }
		}

		public virtual String[] ExplodeGroups
		{
			get { return GetMultiStringParam("explodeGroups"); }
		}

		public virtual bool FadeOnZero
		{
			get { return GetBoolParam("fadeOnZero", true); }
		}

		public virtual float FadeOnZeroBy
		{
			get { return GetFloatParam("fadeOnZeroBy", .8f); }
		}

		public virtual String ImageMapExtraAttrFormat 
		{
			get { return GetStringParam("extraAttrFormat", ""); }
		}

		public virtual String ImageMapLinkUrl
		{
			get { return GetStringParam("linkUrl", ""); }
		}

		public virtual String ImageMapLinkParamFormat
		{
			get { return GetStringParam("linkParamFormat", ""); }
		}

		/// <summary>
		/// Each of the three legend image-map settings falls back to the matching pie setting when
		/// it is not given.
		/// </summary>
		public virtual String ImageMapLegendExtraAttrFormat
		{
			get { return GetStringParam("legendExtraAttrFormat", ImageMapExtraAttrFormat); }
		}

		public virtual String ImageMapLegendLinkUrl
		{
			get { return GetStringParam("legendLinkUrl", ImageMapLinkUrl); }
		}

		public virtual String ImageMapLegendLinkParamFormat
		{
			get { return GetStringParam("legendLinkParamFormat", ImageMapLinkParamFormat); }
		}

		public virtual int ImageHeight
		{
			get { return GetIntParam("h", 155); }
		}

		public virtual int ImageWidth
		{
			get { return GetIntParam("w", 400); }
		}

		public virtual String LabelFont
		{
			get { return GetStringParam("labelFont", this.DefaultBoldFont); }
		}

		public virtual int LabelFontSize
		{
			get { return GetIntParam("labelFontSize", 10); }
		}

		public virtual int LabelFontColor
		{
			get { return GetIntParam("labelFontColor", 0xffffff); }
		}

		public virtual String LabelFormat
		{
			// The default label shows only the percentage when a legend is present to show the
			// label and value, and the full label, value and percent otherwise.
			get { return GetStringParam("labelFormat", 
			    this.LegendEnabled ? 
			    								"{percent}%" : 
			    								"{label} ({value}; {percent}%)"
            ); }
		}


		public virtual String LabelFormatWhenNoData
		{
			get { return GetStringParam("labelFormatWhenNoData", "  " );}
		}

		public virtual String LabelLayout
		{
			get { return GetStringParam("labelLayout", "side"); }
		}

		public virtual int LabelPosition
		{
			get { return GetIntParam("labelPosition", 40); }
		}

		public virtual int LegendBackgroundColor
		{
			get { return GetColorIntParam("legendBackgroundColor", 0xffffff); }
		}

		public virtual int LegendBorderColor
		{
			get { return GetColorIntParam("legendBorderColor", 0xffffff); }
		}

		public virtual String LegendCorner
		{
			get { return GetStringParam("legendCorner", "topRight"); }
		}

		public virtual bool LegendEnabled
		{
			get { return GetBoolParam("legend", true); }
		}

		public virtual String LegendFont
		{
			get { return GetStringParam("legendFont", this.DefaultBoldFont); }
		}

		public virtual double LegendFontSize
		{
			get { return GetDoubleParam("legendFontSize", 10); }
		}

		public virtual int LegendHeight
		{
			// The default legend height is the image height divided by 1.5 and truncated: 155 /
			// 1.5 gives 103.
			get { return GetIntParam("legendH", (int)(this.ImageHeight / 1.5)); }
		}

		public virtual bool LegendIsVertical
		{
			get { return GetBoolParam("legendIsVertical", true); }
		}

		public virtual String LegendLabelFormat
		{
			// The default legend text shows the label, then the value and percent in
			// DefaultNormalFont at size 8, using inline markup in the format string.
			get { return GetStringParam("legendLabelFormat", 
				    "{label}  " +
					"<*font=" + DefaultNormalFont + "*><*size=8*>({value}; {percent}%)" ); }
		}

		public virtual int LegendWidth
		{
			get { return GetIntParam("legendW", 100); }
		}

		public virtual int LegendX
		{
			// The legend sits at x 0 for a corner ending in "Left" and is otherwise flush right:
			// 400 - 100 = 300 with the default sizes.
			get { return GetIntParam("legendX", this.LegendCorner.EndsWith("Left") ? 0 : (this.ImageWidth-this.LegendWidth) ); }
		}

		public virtual int LegendY
		{
			// For a corner starting with "top", the legend starts at y 0, or at 20 when a chart
			// title is present; otherwise it is bottom-aligned, giving 155 - 103 = 52 by default.
			get { return GetIntParam("legendY", 
			    			this.LegendCorner.StartsWith("top") ? ((this.ChartLabel == null) ? 0 : 20) : (this.ImageHeight-this.LegendHeight) ); }
		}

		public virtual int LegendXOffset
		{
			get { return GetIntParam("legendXOffset", XOffset); }
		}

		public virtual int LegendYOffset
		{
			get { return GetIntParam("legendYOffset", YOffset); }
		}

		public virtual String OnClick
		{
			get { return GetStringParam("onclick", null); }
		}

		public virtual String OnMouseIn
		{
			get { return GetStringParam("onmousein", null); }
		}

		public virtual String OnMouseOut
		{
			get { return GetStringParam("onmouseout", null); }
		}

		public virtual int PieCenterX
		{
			// The pie is centered in the width left after the legend and shifted right by the
			// legend width when the legend is on the left. With the defaults, (400 - 100) * 0.5 =
			// 150, or 250 with a left legend.
			get { return GetIntParam("xCenter", (int)(WidthLessLegendWidth * PieWidthPercentage) + (this.LegendEnabled && this.LegendCorner.EndsWith("Left") ? this.LegendWidth : 0)); }
		}

		public virtual int PieCenterY
		{
			// The default center is 155 * 0.5 = 77.5, which truncates to 77.
			get { return GetIntParam("yCenter", (int) (this.ImageHeight * this.PieHeightPercentage)); }
		}

		public virtual int PieRadius
		{
			// The default radius is (400 - 100) * 0.1 = 30.
			get { return GetIntParam("radius", (int) (this.WidthLessLegendWidth * this.PieRadiusPercentage)); }
		}

		public virtual double PieWidthPercentage 
		{
			get { return GetDoubleParam("wPercent", .5); }
		}

		public virtual double PieHeightPercentage 
		{
			get { return GetDoubleParam("hPercent", .5); }
		}

		public virtual double PieRadiusPercentage 
		{
			get { return GetDoubleParam("rPercent", .1); }
		}

		public virtual double StartAngle
		{
			get { return GetDoubleParam("startAngle", 0); }
		}

		public virtual int XOffset
		{
			get { return GetIntParam("xOffset", 1); }
		}

		public virtual int YOffset
		{
			get { return GetIntParam("yOffset", 1); }
		}

		//PieCenterX && PieRadius
		private int WidthLessLegendWidth
		{
			// The legend width is subtracted only while the legend is enabled, so without a legend
			// PieCenterX falls back to 400 * 0.5 = 200 and PieRadius to 40.
			get { return this.ImageWidth - (this.LegendEnabled ? this.LegendWidth : 0); }
		}

		#endregion

	}

}
