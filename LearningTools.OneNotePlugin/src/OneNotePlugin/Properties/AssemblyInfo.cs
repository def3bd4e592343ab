using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LearningTools.Tests")]
