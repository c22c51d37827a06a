// Stand-in for Unity (UnityEngine.Events): not Unity's code; only what ALLATRO's scripts call.
// Listeners are runtime (non-persistent) ones: held in a delegate field, so Instantiate's copy starts without them, as in Unity.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase { }

    public partial class UnityEvent : UnityEventBase
    {
        UnityAction _calls;
        public void AddListener(UnityAction call) => _calls += call;
        public void Invoke() => _calls?.Invoke();
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) => _calls += call;
        public void Invoke(T0 arg0) => _calls?.Invoke(arg0);
    }
}
