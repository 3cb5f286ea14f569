using TelleMex.App.Starter.Services;

namespace TelleMex.App.Starter;

/// <summary>Wszystko, czego okno startera potrzebuje: ustawienia gracza, opcje, model widoku, dźwięk i etapy startu.</summary>
public sealed record StarterContext(
    StarterSettings Settings,
    StarterOptions Options,
    StarterViewModel ViewModel,
    AudioService Audio,
    StarterLoader Loader);
