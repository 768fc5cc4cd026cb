/*
 * Looks up a setup family by its id and throws InvalidDataException when none matches.
 */
using System.IO;

namespace ZaldaRen.DocumentEngine;

internal static class SetupDesignFamilies
{
    internal static SetupSchemaLibrary.Family Get(string id) => SetupSchemaLibrary.Families.FirstOrDefault(family => family.Id == id)
        ?? throw new InvalidDataException("Setup design question names an unknown family.");
}
