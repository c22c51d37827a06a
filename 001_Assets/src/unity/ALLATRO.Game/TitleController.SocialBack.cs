using ALLATRO.Sim.Transport;

namespace ALLATRO.Game
{
    /// <summary>
    /// The name-transfer link's state, and the teardown of both links.
    /// </summary>
    public partial class TitleController
    {
        private MatchClient _transfer;
        private TransferCodeGrant _code;
        private bool _transferAsked;
        private bool _retryTransfer;
        private string _transferRefused;

        private void OnDestroy() { DropSocialLink(); DropTransferLink(); }
    }
}
