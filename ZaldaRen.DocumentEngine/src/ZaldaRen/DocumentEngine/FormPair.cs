using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The <c>Read</c>/<c>Answer</c> pair of a transformed form page, together with the
/// per-page results backing them.
/// </summary>
/// <param name="Read">The read-order set.</param>
/// <param name="Answer">The submitted-order set.</param>
/// <param name="Pages">The underlying per-page results backing both sets.</param>
internal readonly record struct FormPair(
    string Read,
    string Answer,
    IReadOnlyList<PageResult> Pages);
