/*
 * These tests drive the static VozIa speaker and poll its flags while phrases play. Ocupada covers
 * queued and playing phrases, Falando covers audible sound, and Nivel is the level. Because the
 * state is static and shared between tests, each test first sets Mudo to false.
 */
using System.Diagnostics;
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class VozIaTests
{
    [Fact]
    public async Task Falar_speaks_the_phrases_in_turn_moving_the_level_then_frees_the_listener()
    {
        VozIa.Mudo = false;
        VozIa.Falar("Entrei CALL no euro.");
        VozIa.Falar("Ganhei.");
        // Ocupada is already true as Falar returns, before any sound is heard.
        Assert.True(VozIa.Ocupada);
        float pico = 0;
        var falou = false;
        var relogio = Stopwatch.StartNew();
        // The loop samples every 20 ms, for at most 20 s, to catch the peak level and any moment
        // of speech.
        while (VozIa.Ocupada && relogio.Elapsed < TimeSpan.FromSeconds(20))
        {
            pico = Math.Max(pico, VozIa.Nivel);
            falou |= VozIa.Falando;
            await Task.Delay(20);
        }
        Assert.False(VozIa.Ocupada);
        Assert.True(falou);
        // Both phrases play for their length (about 2 s together) and the level follows the sound.
        Assert.InRange(relogio.Elapsed.TotalSeconds, 1.2, 20);
        Assert.InRange(pico, 0.1f, 1f);
        Assert.False(VozIa.Falando);
        Assert.Equal(0f, VozIa.Nivel);
    }

    [Fact]
    public async Task Mudo_cuts_the_phrase_being_spoken_and_ignores_new_ones()
    {
        VozIa.Mudo = false;
        VozIa.Falar("Olá! Eu sou a IA do EvteTo e já estou analisando o mercado para você.");
        VozIa.Falar("Esta frase fica na fila.");
        var relogio = Stopwatch.StartNew();
        while (!VozIa.Falando && relogio.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(20);
        Assert.True(VozIa.Falando);
        try
        {
            VozIa.Mudo = true;
            Assert.False(VozIa.Ligada);
            relogio.Restart();
            while (VozIa.Ocupada && relogio.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(20);
            // Muting must empty the queue, the waiting phrase included, in under a second.
            Assert.InRange(relogio.Elapsed.TotalSeconds, 0, 1);
            VozIa.Falar("Voz ligada.");
            // Falar while muted does not queue anything.
            Assert.False(VozIa.Ocupada);
        }
        finally { VozIa.Mudo = false; }
    }
}
