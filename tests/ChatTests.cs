/// <summary>
/// Drives the chat window through an open session. A technician's chat message must open a ChatForm
/// whose first text box shows "sender: text". A reply typed into the text box of the inner panel
/// goes back as a chat message only when it isn't blank, and it is echoed locally as "You: …". A
/// chatclose message closes the window. Opened waits for the window with the first message shown
/// before a test acts on it.
/// </summary>
public class ChatTests : InSession
{
    static ChatForm Window() => H.OnUi(() => Application.OpenForms.OfType<ChatForm>().FirstOrDefault());
    static string Shown(ChatForm f) => H.OnUi(() => f.Controls.OfType<TextBox>().First().Text);

    ChatForm Opened()
    {
        Push(new { t = "chat", text = "Hello from Ann", from = "Ann" });
        ChatForm f = null;
        Assert.True(H.Until(() => (f = Window()) != null && Shown(f).Contains("Ann: Hello from Ann")));
        return f;
    }

    [Fact]
    public void TechniciansMessageOpensTheWindow() => H.OnUi(Opened().Close);

    [Fact]
    public void TypedReplyReachesTheTechnicianAndAnEmptyOneNothing()
    {
        var f = Opened();
        void Type(string m) => H.OnUi(() => {
            f.Controls.OfType<TableLayoutPanel>().First().Controls.OfType<TextBox>().First().Text = m;
            f.AcceptButton.PerformClick();
        });
        Type("  ");
        Type("Thanks, go ahead");
        Assert.Equal("Thanks, go ahead", S(Next("chat"), "m"));
        Assert.Empty(H.Sent(Id, "chat", After, 500));
        Assert.Contains("You: Thanks, go ahead", Shown(f));
        H.OnUi(f.Close);
    }

    [Fact]
    public void TechniciansCloseClosesTheWindow()
    {
        Opened();
        Push(new { t = "chatclose" });
        Assert.True(H.Until(() => Window() == null));
    }
}
