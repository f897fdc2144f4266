/*
 * Parses one French-language transfer receipt, then feeds the parsed facts to the candidate
 * matcher and the duplicate detector. ParseReceipt is the shared input, so every test depends on
 * the same amount, reference and registration number.
 */
using PribeVo.Core.PaymentIntelligence;

namespace PribeVo.Core.Tests;

public sealed class PaymentProofTests
{
    /// <summary>
    /// Digest attached to the parsed receipt. The first duplicate row reuses this exact value to
    /// trigger an exact-file match.
    /// </summary>
    private static readonly string Sha = new('A', 64);

    private static PaymentProofFacts ParseReceipt() => new PaymentProofParser().Parse(
        "BaridiMob\nTransfert effectué\nMontant : 15 000,00 DA\nDate : 12/03/2025 14:30\n"
        + "Référence transaction : TRX20250312ABC\nNom et prénom : Benali Ahmed\nDossier : AE-2025-00123",
        Sha);

    [Fact]
    public void Recu_donne_montant_date_et_reference()
    {
        var facts = ParseReceipt();

        // The amount text uses a space as the thousands separator and a comma for decimals, and it
        // parses to 15000.
        Assert.Equal(15000m, facts.Amount);
        Assert.Equal(new DateTime(2025, 3, 12, 14, 30, 0), facts.PaidAt);
        Assert.Equal("TRX20250312ABC", facts.TransactionReference);
        Assert.Equal("AE-2025-00123", facts.CandidateRegistrationNumber);
    }

    [Fact]
    public void Recu_est_rapproche_du_bon_candidat()
    {
        // Both candidates owe the same amount, so only the registration number and the full name
        // separate them.
        var result = new PaymentProofCandidateMatcher().Match(ParseReceipt(),
        [
            new(7, "AE-2025-00999", "Benali Amine", "0661223344", 15000m),
            new(12, "AE-2025-00123", "Benali Ahmed", "0555123456", 15000m),
        ]);

        Assert.Equal(PaymentProofMatchRecommendation.LikelyMatch, result.Recommendation);
        Assert.Equal(12, result.SuggestedStudentId);
    }

    [Theory]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", "X", 1.0, PaymentProofDuplicateKind.ExactFile)]
    [InlineData("BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB", "trx-20250312-abc", 15000.0, PaymentProofDuplicateKind.SameTransaction)]
    [InlineData("BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB", "TRX20250312ABC", 9000.0, PaymentProofDuplicateKind.ReferenceCollision)]
    [InlineData("BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB", "TRX20250399ZZZ", 15000.0, PaymentProofDuplicateKind.None)]
    public void Doublon_est_detecte_par_fichier_puis_par_reference(
        string acceptedSha, string acceptedReference, double acceptedAmount, PaymentProofDuplicateKind expected)
    {
        var accepted = new AcceptedPaymentProofMetadata(
            1, 12, 40, acceptedSha, acceptedReference, (decimal)acceptedAmount, new DateTime(2025, 3, 12));

        // The rows fix the order of checks. An identical digest is ExactFile. Otherwise, a
        // reference equal after ignoring case and dashes with the same amount is SameTransaction,
        // the same reference with a different amount is ReferenceCollision, and an unrelated
        // reference is None.
        Assert.Equal(expected, new PaymentProofDuplicateDetector().Assess(ParseReceipt(), [accepted]).Kind);
    }
}
