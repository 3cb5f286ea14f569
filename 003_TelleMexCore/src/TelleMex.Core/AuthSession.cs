/*
 * Records for a signed-in session and a result that may carry one.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelleMex.Core;

/// <summary>A signed-in session.</summary>
public sealed record AuthSession(string Token, string Name);

/// <summary>
/// Session stays null unless passed in.
/// </summary>
public readonly record struct AuthResult(bool Ok, string Message, AuthSession? Session = null);
