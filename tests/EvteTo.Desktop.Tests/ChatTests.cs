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
}
