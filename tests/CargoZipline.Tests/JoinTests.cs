/*
 * Runs two players on this machine: a host on a free port and a client that joins it over
 * 127.0.0.1. The tests check that a joiner receives the host's settings, its line and its pending
 * stake. They check that the host carries on after a client quits. They also check that the host
 * refuses a client's stake that is too far away, with the tip shown only on the client. Until is
 * passed the text to wait for first, then the commands to send. Each Peer is disposed at the end
 * of its test.
 */
using Xunit;

namespace CargoZipline.Tests
{
    /// <summary>Two players: the host example run twice, a host and a client that joins it on this machine.</summary>
    public class JoinTests
    {
        [Fact]
        public void AClientThatJoinsGetsTheHostsSettingsLineAndStake()
        {
            // Each test takes its own free port for its host.
            int port = World.FreePort();
            using var host = new Peer($"host {port}");
            Assert.Contains("lines 1, stakes 1", host.Until("[status]", "menu Spawn zipline kit", "grab Zipline kit",
                "look 0 0 -7", "click", "look 0 0.2 -17", "click",
                "menu Spawn zipline kit", "grab Zipline kit", "look -3 0.2 -12", "click", "status"));
            using var client = new Peer($"join 127.0.0.1 {port}");
            Assert.Contains("Zipline: host settings: price 110, riding True, cargo True; 1 lines, 1 stakes up.", client.Until("host settings"));
            // The client's status must count the host's line and its pending stake.
            Assert.Contains("at (1.00, 0.20, -12.00), health 100, holding nothing, lines 1, stakes 1", client.Until("[status]", "status"));
        }

        [Fact]
        public void AfterAClientLeavesTheHostsStakeStillGoesIn()
        {
            int port = World.FreePort();
            using var host = new Peer($"host {port}");
            host.Until("[status]", "status");
            using var client = new Peer($"join 127.0.0.1 {port}");
            // The client quits as soon as it has the host settings.
            client.Until("host settings", "quit");
            Assert.Contains("[net] client 1 left.", host.Until("left."));
            // With the client gone, the host plants a stake and must not print an exception.
            string said = host.Until("stakes 1", "menu Spawn zipline kit", "grab Zipline kit", "look 0 0 -7", "click", "status");
            Assert.Contains("stakes 1", said);
            Assert.DoesNotContain("Exception", said);
        }

        [Fact]
        public void AClientsStakeTooFarAwayIsRefusedWithATipOnTheClient()
        {
            int port = World.FreePort();
            using var host = new Peer($"host {port}");
            // The longest line is set to 10 on the host before the client joins. The client's
            // stakes at z -8 and z -20 are 12 m apart.
            host.Until("[menu]", "set Longest line (m) 10");
            using var client = new Peer($"join 127.0.0.1 {port}");
            string said = client.Until("[tip]", "terminal zipline", "goto 5 -14", "grab Zipline kit",
                "look 5 0 -8", "click", "look 5 0 -20", "click");
            // 110 spent with 890 left means the client started with 1000 credits.
            Assert.Contains("[terminal] bought Zipline kit for 110 credits (890 left)", said);
            Assert.Contains("[tip] Zipline kit: Too far: 12 m. The cable reaches 10 m.", said);
            // The refusal is decided and logged on the host, but the tip appears only on the
            // client.
            Assert.Contains("Zipline: refused: Too far", host.Out);
            Assert.DoesNotContain("[tip]", host.Out);
        }
    }
}
