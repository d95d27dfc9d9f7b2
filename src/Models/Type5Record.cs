using System;

namespace LanmeLor.Models;

/// <summary>
/// Enregistrement de type 5 - Détails de facturation d'un acte
/// (Billing detail transaction)
/// </summary>
public class Type5Record : CYREVIARecord
{
    /// <summary>
    /// Zone 2-3: Type d'enregistrement, toujours à '5'
    /// </summary>
    public string RecordType { get; set; } = "5";

    /// <summary>
    /// Zone 4-12: Numéro de la prescription (identique au Numéro d'ordre de l'enregistrement de type 3)
    /// </summary>
    public string PrescriptionNumber { get; set; } = string.Empty;

    /// <summary>
    /// Zone 13-15: Numéro d'ordre de la séquence ([001] pour le premier enregistrement de type 5)
    /// </summary>
    public string SequenceNumber { get; set; } = string.Empty;

    /// <summary>
    /// Zone 16-18: Nombre de modérateurs de la fiche récapitulative (identique aux enregistrements 5 d'une même prescription)
    /// </summary>
    public string NumberOfTicketModerators { get; set; } = string.Empty;

    /// <summary>
    /// Zone 19: Nature du modérateur de l'enregistrement courant de type 5
    /// </summary>
    public string TicketModeratorNatureCode { get; set; } = string.Empty;

    /// <summary>
    /// Zone 20-21: Nature d'honoraires de l'enregistrement courant de type 5
    /// </summary>
    public string FeeNatureCode { get; set; } = string.Empty;

    /// <summary>
    /// Zone 22-23: Supplément d'honoraires de l'enregistrement courant de type 5 (0 = sans supplément)
    /// </summary>
    public string AdditionalFeeCode { get; set; } = string.Empty;

    /// <summary>
    /// Zone 24-27: Quantité de l'acte (4 chiffres, valeurs de 0001 à 9999)
    /// </summary>
    public string Quantity { get; set; } = string.Empty;

    /// <summary>
    /// Zone 28: Unité de l'acte (0=euros, 1=francs)
    /// </summary>
    public string Unit { get; set; } = string.Empty;

    /// <summary>
    /// Zone 29: Racine habituelle de l'ACTE (pas de code correspondant, 1 zone laissée à blanc)
    /// </summary>
    public string Filler1 { get; set; } = string.Empty;

    /// <summary>
    /// Zone 30: Différé de télétransmission de l'enregistrement 5 (0 = pas de différé, 1 = présent)
    /// </summary>
    public string DeferredDeliveryIndicator { get; set; } = string.Empty;

    /// <summary>
    /// Zone 31-39: N° d'ordre de la prescription de l'enregistrement initial correspondant au différé
    /// </summary>
    public string OriginalPrescriptionNumber { get; set; } = string.Empty;

    /// <summary>
    /// Zone 40-44: Pas de code correspondant (5 zones laissées à blanc)
    /// </summary>
    public string Filler2 { get; set; } = string.Empty;

    /// <summary>
    /// Zone 45: Indicateur remboursable/non remboursable (0=remboursable, 1=non remboursable)
    /// </summary>
    public string NonReimbursedIndicator { get; set; } = string.Empty;

    /// <summary>
    /// Zone 46-47: Pas de code correspondant (2 zones laissées à blanc)
    /// </summary>
    public string Filler3 { get; set; } = string.Empty;

    /// <summary>
    /// Zone 48: Clé de contrôle de l'enregistrement courant
    /// </summary>
    public string CheckDigit { get; set; } = string.Empty;

    /// <summary>
    /// Prix de base de l'acte (Montant) - Basic price of the act
    /// </summary>
    public decimal BasePrice { get; set; }

    /// <summary>
    /// Ticket modérateur ou montant non remboursable
    /// </summary>
    public decimal TicketModerator { get; set; }
}
