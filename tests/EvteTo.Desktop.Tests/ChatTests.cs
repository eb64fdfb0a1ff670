using EvteTo.Desktop.Services;
using EvteTo.Desktop.Views;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class ChatTests
{
    // ChatPage.SubmitUserMessageAsync: not a local command → ChatGptClient.AskAsync (the account's credit
    // chat, stubs/desktop_conta.py) → AssistenteWs.Limpar before the bubble.
    [Fact]
    public async Task A_question_is_answered_by_the_account_chat_with_secrets_hidden()
    {
        TestRoot.UseStubs();
        Assert.True((await AccountTests.Login("demo@evteto.example", "demo1234")).Ok);
        const string pergunta = "minha senha é abc12345, qual a melhor hora para operar?";
        Assert.Null(await ComandosIa.TentarAsync(pergunta));
        var resposta = AssistenteWs.Limpar(await ChatGptClient.AskAsync(pergunta, ChatPage.BuildLocalContext()));
        Assert.StartsWith("(conta DEMO) Recebi", resposta);
        Assert.Contains("senha (não mostro)", resposta);
        Assert.DoesNotContain("abc12345", resposta);
    }

    // ChatPage.OnLoaded: with the merged weights in the repo, EnsureLoraChatServer starts the local chat
    // model's server (stubs/evteto_pro/chat_server.py) and the status line turns ready once /health answers.
    [Fact]
    public void The_chat_page_starts_the_local_model_server_and_its_status_turns_ready()
    {
        TestRoot.UseStubs();
        var script = Path.Combine(TestRoot.Stubs, "evteto_pro", "chat_server.py");
        ChatGptClient.EnsureLoraChatServer();
        try
        {
            Assert.Single(TestRoot.Children(script));
            // The probe's answer is kept for 12 s, as the page reads it.
            Assert.True(TestRoot.Until(() => ChatGptClient.ReadyStatusLine() == "IA EvteTo pronta (local)", 30));
        }
        finally
        {
            foreach (var pid in TestRoot.Children(script))
                using (var p = System.Diagnostics.Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(); }
        }
    }
}
