using System.Runtime.CompilerServices;

// The tests reach the service's internal classes (its test mode, the power monitor).
[assembly: InternalsVisibleTo("Tests")]
