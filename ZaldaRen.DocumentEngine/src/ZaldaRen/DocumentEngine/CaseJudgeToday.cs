namespace ZaldaRen.DocumentEngine;

/// <summary>One judge's record for a field of a document type: whether it was used, and how often it
/// was right, wrong or blanked, today and as judged.</summary>
internal sealed record CaseJudgeToday(string Type, string Field, bool Used,
    int TodayRight, int JudgedRight, int Of, int Blanked, int TodayWrong, int JudgedWrong);
