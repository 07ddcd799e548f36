namespace AlsaTix;

// Once it has decided to be dangerous but cannot get at the player it holds the ground, alert – it
// does not pivot or follow. Until the chosen state passes.

internal sealed class AnklagerStandStill : IAnklagerBehaviour
{
    private readonly AnklagerAI _anklager;
    private bool _lasting;

    internal AnklagerStandStill(AnklagerAI anklager)
    {
        _anklager = anklager;
    }

    /// <summary>
    /// Whether the stand lasts is fixed here from the deciding state. A state that does not last
    /// ends the behaviour on its first Tick.
    /// </summary>
    public void Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        _lasting = AnklagerStates.LastsWhileChosen(decision.State);
        // Halts movement on entry. Nothing in Tick moves it again.
        _anklager.HostStop();
    }

    // ----- IAnklagerBehaviour ----------------------------------------------

    public AnklagerStep Tick(float dt)
    {
        return _lasting ? AnklagerStep.Running : AnklagerStep.Done;
    }

    public void Exit(AnklagerExit reason)
    {
    }

    public bool CanBeInterrupted(in AnklagerDecision by)
    {
        return true;
    }

    void IAnklagerBehaviour.Enter(in AnklagerDecision decision, AnklagerState previous)
    {
        Enter(decision, previous);
    }

    bool IAnklagerBehaviour.CanBeInterrupted(in AnklagerDecision by)
    {
        return CanBeInterrupted(by);
    }
}
