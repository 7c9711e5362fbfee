/*
 * Connects wallets through Coinbase. DisplayCoinbaseQR requests a QR link, and on success opens
 * the base URL with the auth token in the browser. It then polls once a second for the user's
 * wallet list until an answer arrives, the modal leaves the hierarchy, or play stops. The result
 * is compared with the current wallets, a toast reports whether anything changed, the wallet modal
 * list is refreshed and the parent object is deactivated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class ConnectWalletModal : ModalUI
{
    bool registeredOnConnectionStartEvent = false;



    public override void closeModal()
    {
        gameObject.transform.parent.gameObject.SetActive(false);
    }

    public override void OnEnable()
    {
        base.OnEnable();

    }

    public async void DisplayCoinbaseQR()
    {      
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        root.Q<Label>("Instruction").text = "Scan the QR code below through the Coinbase App to connect your wallet.";

        NetworkManager.Instance()._coinbaseCRUD.getQR((string url) =>
        {
            NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(NetworkManager.Instance().UrlBase);
            // Appends the part of AuthToken after its first space, so a token of the form "scheme
            // value" sends only "value".
            Application.OpenURL(NetworkManager.Instance().UrlBase + "?token=" + NetworkManager.Instance().AuthToken.Split(' ')[1]);

        }, ToasterFactory.Instance().GlobalErrorToaster);

        List<string> wallets = null;
        while (wallets == null && gameObject.activeInHierarchy && Application.isPlaying) //Could be dangerous
        {
            await System.Threading.Tasks.Task.Delay(1000);
            NetworkManager.Instance()._coinbaseCRUD.ping((List<string> newWalletList) =>
            {
                wallets = newWalletList;
            }, ToasterFactory.Instance().GlobalErrorToaster);
        }

        if (wallets == null)
        {
            return; //Particular, it was interrued
        }

        // The wallets count as unchanged when the counts match and every current wallet is in the
        // new list, order ignored: current [A, B] and new [B, A] give the failure toast.
        if (NetworkManager.Instance().currentUserWallet.wallets.Count == wallets.Count && NetworkManager.Instance().currentUserWallet.wallets.TrueForAll(entry => wallets.Contains(entry)))
        {
            ToasterFactory.Instance().GlobalToaster("Failed to Updated Wallets. See browser for details.", ToasterFactory.AlertLevel.error);
        }
        else
        {
            NetworkManager.Instance().currentUserWallet.wallets = wallets;
            ToasterFactory.Instance().GlobalToaster("Wallets Updated Successfully!", ToasterFactory.AlertLevel.success);
        }
        FindObjectOfType<WalletModal>().RefreshWalletList();
        closeModal();
    }
}
