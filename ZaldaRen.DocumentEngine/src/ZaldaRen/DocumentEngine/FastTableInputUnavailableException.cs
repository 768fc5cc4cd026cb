/*
 * Defines a sealed exception with a fixed message; callers cannot supply their own message or
 * inner exception.
 */
namespace ZaldaRen.DocumentEngine;

sealed class FastTableInputUnavailableException() : Exception("Faster table extraction needs complete retained OCR pages.");
