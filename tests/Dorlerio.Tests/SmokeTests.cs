using Xunit;
public class SmokeTests { [Fact] public void Runs() { Assert.Equal(17, Dorlerio.Core.McuProtocol.ReportLength); } }
