/*
 * Supplies a fixed palette of named colours, each as a six-digit hexadecimal RGB string.
 */
namespace Pridavex.SB.VSAInterop.Utilities
{
	/// <summary>
	/// The class is static with getter-only properties, so the palette cannot be changed at run
	/// time.
	/// </summary>
	public static class PridavexColors
	{
		/// <summary>
		/// The values carry no leading '#', so callers add whatever prefix their output format
		/// needs; for example, K_BLUE gives 3366CC, written #3366CC in CSS.
		/// </summary>
		public static string K_BLUE { get { return "3366CC"; } }
		public static string K_YELLOW { get { return "FFCC00"; } }
		public static string K_RED { get { return "990000"; } }
		public static string K_GREEN { get { return "33FF33"; } }
		public static string K_DARK_BLUE { get { return "003399"; } }
		public static string K_PEACH { get { return "FF6633"; } }
		public static string K_LIGHT_BLUE { get { return "3399FF"; } }
		public static string K_VIOLET { get { return "990099"; } }
		public static string K_GREEN_BEIGE { get { return "999966"; } }
		public static string K_GREY { get { return "999999"; } }
		public static string K_TEAL { get { return "339999"; } }
		public static string K_BEIGE { get { return "CCCC99"; } }
		public static string K_GREEN_DUSTY_PURPLE { get { return "996699"; } }
		public static string K_ORANGE { get { return "FF6600"; } }
		public static string K_BROWN { get { return "666600"; } }
		public static string K_PINK { get { return "FF99CC"; } }
		public static string K_GRASS { get { return "99CC99"; } }
	}
}
