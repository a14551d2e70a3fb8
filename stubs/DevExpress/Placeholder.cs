namespace Placeholder_DevExpress { }
