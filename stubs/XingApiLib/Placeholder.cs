namespace Placeholder_XingApiLib { }
