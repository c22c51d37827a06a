using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Name transfer's Title side: asking for a transfer code on its own connection,
    /// showing it with its countdown, and the refusals that can come back.
    /// </summary>
    public partial class TitleController
    {
        /// <summary>The code being shown; null any other time.</summary>
        public TransferCodeGrant TransferCode => _code;

        /// <summary>
        /// Opens a dedicated connection for the current name and asks it for a transfer
        /// code. The social link closes first.
        /// </summary>
        public void OpenTransfer()
        {
            DropSocialLink();
            DropTransferLink();
            _code = null;
            _retryTransfer = false;
            _transferAsked = false;
            _transfer = new MatchClient(new WebSocketTransport(ServerConfig.Url), 3);
            _transfer.Body = BodyArchetypes.Sanitize(DyeStore.LocalBody);
            AccountKeyStore.Prepare(_transfer, GameSettings.PlayerName, ServerConfig.Url);
            _transferRefused = null;
            _transfer.Refused += code =>
            {
                if (code == "transfer:unavailable") _transferRefused = code;
            };
            _transfer.Connect(GameSettings.PlayerName);
            _menu.ShowConnecting(ConnectingDetail, Locale.L("transfer.connecting"));
        }

        /// <summary>
        /// Back from the code or the refusal page — to the Switch pane's name box.
        /// </summary>
        private void CloseTransfer()
        {
            DropTransferLink();
            _code = null;
            _retryTransfer = false;
            SwitchAccount(ShowMenu);
        }

        private void DropTransferLink()
        {
            _transfer?.Dispose();
            _transfer = null;
        }

        /// <summary>
        /// Pumps the transfer link: asks for the code once the link is in, shows it when
        /// it arrives, and keeps the countdown on the code page current.
        /// </summary>
        private void UpdateTransfer()
        {
            if (_transfer != null)
            {
                _transfer.Pump();
                if (_transferRefused != null) TransferFailed(_transferRefused);
                else if (_transfer.LastTransferCode != null)
                {
                    _code = _transfer.LastTransferCode;
                    DropTransferLink();
                    _menu.ShowTransfer(GameSettings.PlayerName, _code.Code);
                }
                else if (_transfer.InLobby || _transfer.InPlay)
                {
                    if (!_transferAsked) { _transferAsked = true; _transfer.RequestTransferCode(); }
                }
                else
                {
                    var state = _transfer.Transport.State;
                    if (state == TransportState.Closed || state == TransportState.Rejected)
                        TransferFailed(_transfer.Transport.CloseReason);
                }
            }
            if (_code != null && _menu.Current == "Transfer")
                _menu.SetTransferLeft(_code.SecondsLeft(LinkClock.NowMs()));
        }

        /// <summary>
        /// The refusal pages: kicked (signed in on another device — the same question the
        /// social link gets), transfer unavailable, version mismatch and link lost. A
        /// rejected name goes straight back to the Switch pane with the reason.
        /// </summary>
        private void TransferFailed(string reason)
        {
            reason ??= "";
            Debug.Log($"[G2] Transfer code: the link ended: {reason}");
            DropTransferLink();
            if (reason == "kicked:elsewhere") { SignedInElsewhere(); return; }
            if (PlayerNames.TryParseReject(reason, out string reject))
                _menu.OpenName(AccountKeyStore.RejectText(reject, GameSettings.PlayerName), Switched, ShowMenu);
            else
            {
                _retryTransfer = true;
                if (reason == "transfer:unavailable")
                    _menu.ShowFailed(Locale.L("transfer.failed_title"), Locale.L("transfer.unavailable"), false);
                else if (reason.Contains("protocol version"))
                    _menu.ShowFailed(Locale.L("connect.version_title"), Locale.L("connect.version_detail"), false);
                else _menu.ShowFailed(Locale.L("transfer.failed_title"), Locale.L("connect.failed_detail"));
            }
        }
    }
}
