[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("KeyReverse.Tests")]
