namespace Sirenes.Tests;

public class SmokeTests
{
    [Fact]
    public void Pop3ServerServesAMail()
    {
        using var server = new Pop3Server();
        server.AddMail("nke", DateTimeOffset.UtcNow, ("A_B_ST01_mesures.txt", "v:1,Temp\n"));
        using var client = new MailKit.Net.Pop3.Pop3Client();
        client.Connect("127.0.0.1", server.Port, false);
        client.Authenticate("nke", Pop3Server.Password);
        Assert.Equal(1, client.GetMessageCount());
    }
}
