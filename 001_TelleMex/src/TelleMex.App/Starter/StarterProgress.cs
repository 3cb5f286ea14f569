/*
 * Progress report: stage position and count, texts, overall value, optional server state.
 */
using TelleMex.Core;

namespace TelleMex.App.Starter;

public sealed record StarterProgress(
    int StageIndex,
    int StageCount,
    string Stage,
    string Detail,
    double Overall,
    ServerState? Server = null);
