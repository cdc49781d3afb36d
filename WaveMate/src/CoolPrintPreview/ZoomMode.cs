namespace CoolPrintPreview
{
	/// <summary>
	/// Control zoom mode.
	/// </summary>
	internal enum ZoomMode
	{
		/// <summary>Actual size.</summary>
		ActualSize,
		/// <summary>Full page.</summary>
		FullPage,
		/// <summary>Page width.</summary>
		PageWidth,
		/// <summary>Two pages.</summary>
		TwoPages,
		/// <summary>Custom zoom</summary>
		Custom
	}
}
