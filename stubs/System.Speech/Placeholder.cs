namespace Placeholder_System_Speech { }
