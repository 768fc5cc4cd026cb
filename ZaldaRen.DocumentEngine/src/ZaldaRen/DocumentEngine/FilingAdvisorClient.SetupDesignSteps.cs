using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    internal sealed partial class SetupSchemaSession : IAsyncDisposable
    {
        /// <summary>How this session designs a type (the pipeline's setup-design setting).</summary>
        internal SetupDesignMode SetupDesign { get; set; }

        /// <summary>The design question this session asks: the label pick under the label-pick
        /// setting, else the design question.</summary>
        internal string DesignStep => SetupDesign == SetupDesignMode.LabelPick ? "label-pick" : "design";

        /// <summary>Clears what an earlier design left on the session, so the receipts of this
        /// design never describe another one.</summary>
        private void ResetDesignState()
        {
            FieldFacts = new();
            LastReferenceReview = null;
            ReferenceCandidates = [];
            ReferenceCheckDisposition = "not-started";
            IndependentlyDiscoveredFields = [];
        }

        /// <summary>The reference families a design may follow: the catalog's own candidates, else
        /// the families the reasoner shortlists.</summary>
        private Task<IReadOnlyList<SetupSchemaLibrary.Family>> DesignFamiliesAsync(
            string type, IReadOnlyList<string> texts, IReadOnlyList<string> asked, CancellationToken token) =>
            ShortlistFamiliesAsync(type, texts, asked, token);

        /// <summary>The label-pick design: the labels the documents repeat are offered as candidates
        /// and the reasoner picks, for each, a role, a field or a skip. Null when the documents repeat
        /// no label, so the design question is asked instead.</summary>
        private async Task<SetupDesignPlan?> PickPlanAsync(
            string type,
            IReadOnlyList<SetupSchemaLibrary.Family> families,
            IReadOnlyList<string> texts,
            IReadOnlyList<IReadOnlyList<PageResult>>? documents,
            CancellationToken token)
        {
            if (documents is null) return null;
            var candidates = SetupLabelMiner.Mine(documents, type);
            if (candidates.Count == 0) return null;
            var offered = JsonSerializer.Serialize(
                candidates.Select(candidate => new { n = candidate.N, label = candidate.Label, values = candidate.Values }),
                SetupQuestions.PromptJson);
            var pick = await AskTwiceAsync(
                attempt => AskAsync(new SetupStepRequest("label-pick", type, texts,
                    [.. candidates.Select(candidate => candidate.Label)], null, null,
                    [.. families.Select(family => family.Id)], null, offered, null, attempt), token),
                text => SetupDesignAnswers.ParsePick(text, families, candidates.Count),
                token);
            var chosen = families.FirstOrDefault(family => family.Id == pick.Family);
            return SetupDesignPlan.FromPick(type, chosen, candidates, pick, texts, documents);
        }
    }
}
