using System.Runtime.CompilerServices;

// The tests reach the internal Configuration and the property-grid converters.
[assembly: InternalsVisibleTo("Torvonix.Tests")]
