namespace AlsaTix;

/// <summary>
/// Where a judgement move takes an actor: the goal itself may not be a place
/// the actor can stand, so the move goes to the nearest ground point outside
/// the ship instead. One place for that formula.
/// </summary>
internal static class AnklagerJudgementMoves
{
    /// <summary>
    /// The nearest ground point out from <paramref name="goal"/>, and whether
    /// it is worth travelling to: already within the tolerance, there is
    /// nothing to walk to.
    /// </summary>
    /// <typeparam name="TPoint">The ground's point type.</typeparam>
    internal static bool TryDestination<TPoint>(
        IAnklagerJudgementGround<TPoint> ground,
        TPoint position,
        TPoint goal,
        float toleranceMetres,
        out TPoint destination)
    {
        // The destination is set even when the move is not worth making.
        destination = ground.OutsideShip(goal);
        // Squared distances avoid a square root. A tolerance of 2 metres compares against 4.
        return ground.SqrDistance(position, destination) > toleranceMetres * toleranceMetres;
    }
}
