namespace ZaldaRen.DocumentEngine;

/// <summary>One card's entry in the instance plan: the card, its rank and score, the roles it takes and the
/// memory and replica slots set aside on it.</summary>
internal sealed record CardPlan(
  GraphicsCard Card,
  int Rank,
  double? Score,
  bool Reader,
  bool Reasoner,
  int ReasonerReserveMiB,
  bool ReaderReplica = false,
  int ReplicaSlots = 0,
  bool ReplicaBorrowed = false,
  bool ReplicaGivesBack = false);
