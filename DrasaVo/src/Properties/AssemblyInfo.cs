using System.Runtime.CompilerServices;

// The tests join the UI's services as App does, without WPF.
[assembly: InternalsVisibleTo("Tests")]
