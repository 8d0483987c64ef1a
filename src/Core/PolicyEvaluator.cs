namespace SshClient.Console.Core;

/// <summary>Décision de la politique pour un segment de commande, avec le motif qui l'a emportée.</summary>
public sealed record SegmentEvaluation(string Segment, PolicyDecisionEnum Decision, string? MatchedRule);

/// <summary>Décision globale d'une commande, motif(s) retenu(s) et détail par segment.</summary>
public sealed record PolicyEvaluation(PolicyDecisionEnum Decision, string? MatchedRule, IReadOnlyList<SegmentEvaluation> Segments);

/// <summary>
/// Évalue une commande contre les listes <c>allow</c>/<c>deny</c> d'un espace : d'abord la commande entière contre
/// <c>deny</c>, puis chaque segment ; tous les segments doivent autoriser.
/// </summary>
public static class PolicyEvaluator
{
    public static PolicyEvaluation Evaluate(PolicyStore policy, string command)
    {
        // La commande entière d'abord : un motif comme `:(){ :|:& };:*` serait coupé par le découpage.
        string whole = CommandSegmenter.Normalize(command);
        string? wholeDeny = GlobMatcher.FirstMatch(policy.Deny, whole);
        if (wholeDeny is not null)
        {
            return new PolicyEvaluation(PolicyDecisionEnum.Deny, wholeDeny, [new SegmentEvaluation(whole, PolicyDecisionEnum.Deny, wholeDeny)]);
        }

        var segments = new List<SegmentEvaluation>();
        foreach (CommandSegment segment in CommandSegmenter.Split(command))
        {
            string? deny = GlobMatcher.FirstMatch(policy.Deny, segment.Text);
            // Une substitution exécute une commande que la politique n'a pas vue : jamais autorisée d'office.
            string? allow = deny is null && !segment.HasSubstitution ? GlobMatcher.FirstMatch(policy.Allow, segment.Text) : null;
            PolicyDecisionEnum decision = deny is not null ? PolicyDecisionEnum.Deny
                : allow is not null ? PolicyDecisionEnum.Allow
                : PolicyDecisionEnum.Unknown;
            segments.Add(new SegmentEvaluation(segment.Text, decision, deny ?? allow));
        }

        SegmentEvaluation? denied = segments.FirstOrDefault(s => s.Decision == PolicyDecisionEnum.Deny);
        if (denied is not null)
        {
            return new PolicyEvaluation(PolicyDecisionEnum.Deny, denied.MatchedRule, segments);
        }

        if (segments.Count == 0 || segments.Any(s => s.Decision == PolicyDecisionEnum.Unknown))
        {
            return new PolicyEvaluation(PolicyDecisionEnum.Unknown, null, segments);
        }

        return new PolicyEvaluation(PolicyDecisionEnum.Allow, string.Join(", ", segments.Select(s => s.MatchedRule).Distinct()), segments);
    }
}
