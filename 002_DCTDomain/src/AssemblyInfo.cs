using System.Runtime.CompilerServices;

// The tests reach the internal micro structures (TableList, MicroFlashHeader) directly.
[assembly: InternalsVisibleTo("DCT.Tests")]
