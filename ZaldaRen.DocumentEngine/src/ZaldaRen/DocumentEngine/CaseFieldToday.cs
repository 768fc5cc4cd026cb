/*
 * Holds a type field's chosen value and its reading tallies; three tallies default to zero.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record CaseFieldToday(string Type, string Field, string Chosen, int TodayRight, int MemoryRight,
    int Of, int MappedRight, int SenderRight = 0, int SenderWrong = 0, int TodayWrong = 0);
