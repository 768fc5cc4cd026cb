using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads the completed objects out of an object that the model has not finished yet.
///
/// A stream that over-shot its output limit ends in the middle of a value, so the
/// answer cannot be parsed as a whole. Every member it had finished by then is still
/// whole.
/// </summary>
internal static class CompletedPrefix
{
    /// <summary>
    /// Reads what the text holds, up to the point where it stops being a complete value.
    /// </summary>
    /// <returns>
    /// The root object, whether reading reached the end of it, and the names of the members
    /// whose values are still being written, or null when nothing at all was readable.
    /// </returns>
    internal static Result? Read(string text)
    {
        // isFinalBlock is false so a value cut off at the end of the text makes Read return false
        // instead of throwing, and the loop simply stops there.
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text), isFinalBlock: false, state: default);
        // Each open container is kept with the key it was attached under, so the members left open
        // at the end can be named afterwards.
        var open = new Stack<(JsonNode Node, string? Key)>();
        JsonObject? root = null;
        var closed = false;
        string? pending = null;

        try
        {
            while (!closed && reader.Read())
            {
                switch (reader.TokenType)
                {
                    // A property name is only remembered; the value that follows is attached under
                    // it in Step, and pending is cleared once that value is taken.
                    case JsonTokenType.PropertyName:
                        pending = reader.GetString();
                        continue;

                    default:
                        // Nothing readable has been built yet and the text does not
                        // open with an object, so there is nothing to hand the parser.
                        if (root is null && reader.TokenType != JsonTokenType.StartObject)
                        {
                            return null;
                        }

                        // Once the root closes, the loop stops, so anything written after the
                        // first complete object is ignored.
                        closed = Step(ref reader, open, ref root, pending);
                        pending = null;
                        break;
                }
            }
        }
        catch (JsonException)
        {
            // The text stops being valid from here on. The members still on the stack
            // were never closed, which is exactly what "has no value yet" means for
            // each of them.
        }

        if (root is null)
        {
            return null;
        }

        // Only containers directly under the root count; a cut-off scalar is never pushed, so it
        // is simply absent from Root rather than listed here.
        var open_at_root = open
            .Where(entry => ReferenceEquals(entry.Node.Parent, root) && entry.Key is not null)
            .Select(entry => entry.Key!)
            .ToHashSet(StringComparer.Ordinal);

        return new Result(root, closed, open_at_root);
    }

    /// <summary>
    /// Adds one event to the object being built.
    /// </summary>
    /// <remarks>
    /// Returns true when the root object has just been closed, because that is the end
    /// of the usable prefix.
    /// </remarks>
    private static bool Step(
        ref Utf8JsonReader reader,
        Stack<(JsonNode Node, string? Key)> open,
        ref JsonObject? root,
        string? key)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
            {
                JsonNode started = reader.TokenType == JsonTokenType.StartObject ? new JsonObject() : new JsonArray();

                if (open.Count == 0)
                {
                    root = (JsonObject)started;
                }
                else
                {
                    Attach(open.Peek().Node, key, started);
                }

                open.Push((started, key));
                return false;
            }

            case JsonTokenType.EndObject:
            case JsonTokenType.EndArray:
            {
                open.Pop();
                return open.Count == 0;
            }

            default:
            {
                // A null literal falls through to Value as null, so the member is still added with
                // a null value.
                Attach(open.Peek().Node, key, Value(ref reader));
                return false;
            }
        }
    }

    private static void Attach(JsonNode parent, string? key, JsonNode? value)
    {
        if (parent is JsonObject members)
        {
            // A repeated key replaces the earlier value, so the last occurrence wins.
            members[key!] = value;
        }
        else
        {
            ((JsonArray)parent).Add(value);
        }
    }

    private static JsonNode? Value(ref Utf8JsonReader reader)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => JsonValue.Create(reader.GetString()),
            JsonTokenType.Number => reader.TryGetDecimal(out decimal number)
                ? JsonValue.Create(number)
                : JsonValue.Create(reader.GetDouble()),
            JsonTokenType.True => JsonValue.Create(true),
            JsonTokenType.False => JsonValue.Create(false),
            _ => null
        };
    }

    internal sealed record Result(JsonObject Root, bool Closed, IReadOnlySet<string> Open);
}
