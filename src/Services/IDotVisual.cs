/*
 * Contract for animations that Render frames into the Pixels byte buffer.
 */
namespace EvteTo.Desktop.Services;

/// <summary>Procedural pixel animation.</summary>
public interface IDotVisual
{
    int Size { get; }
    byte[] Pixels { get; }

    void Render(float t, float energy, float signal = -1f);
}
