namespace TGASDK
{
    // The base of a game's event classes. ELRIVIOInternals.SendEvent sends the class name, each public property
    // and Duration.
    public abstract class ELRIVIOEventBase
    {
        public float Duration;
    }
}
