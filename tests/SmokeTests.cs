using Xunit;
public class SmokeTests { [Fact] public void Runs() { Assert.Equal(0, LearningTools.Constants.NormalExitCode); } }
