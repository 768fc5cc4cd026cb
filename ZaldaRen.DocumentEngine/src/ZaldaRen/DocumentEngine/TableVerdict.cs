/*
 * Declares the three verdicts on a table: right, wrong or declined.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal enum TableVerdict { Right, Wrong, Declined }
