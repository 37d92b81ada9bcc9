using System;
using NORRELIXInstrumentPool;
using Xunit;

public class ECConnectTests
{
    [Fact]
    public void ConnectIdentifiesTheInstrument()
    {
        using (ECBench bench = new ECBench())
        {
            Assert.True(bench.Instrument.IsConnected());
            Assert.StartsWith("SRS,EC", bench.Instrument.ID);
            Assert.Empty(bench.Boxes.Texts);
        }
    }
}
