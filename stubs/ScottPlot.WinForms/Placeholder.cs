namespace Placeholder_ScottPlot_WinForms { }
