/*
 * Records which product was evidenced on which day.
 */
namespace TedarikciPlus;

sealed record SearchEvidence(ProductIdentity Product, DateOnly Day);
