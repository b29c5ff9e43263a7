/*
 * Holds a letter as a greeting, body paragraphs and a closing.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace ObviZo.Core;

public sealed record LetterParts(string Greeting, IReadOnlyList<string> Body, string Closing);
