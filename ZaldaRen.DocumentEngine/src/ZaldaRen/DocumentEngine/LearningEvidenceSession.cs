/*
 * Declares the machine bias choices and the train, validation and test slices.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal enum MachineBias
{
    LessLag,
    Automatic,
    Faster
}

internal enum LearningSlice
{
    Train,
    Validation,
    Test
}
