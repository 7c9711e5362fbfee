/*
 * Lists the user's wallets in a scroll view and a preferred-wallet dropdown, keeping both in step
 * with NetworkManager.currentUserWallet. Wallet ids have the form "prefix:address". The dropdown
 * shows only addresses, and walletPrefixes maps each address back to its prefix when a choice is
 * sent to the server. RefreshWalletList rebuilds both views from server data. Deleting a wallet
 * removes its listing at once, then restores it or confirms the removal depending on the server's
 * reply. OnDisable clears the listings and OnEnable rebuilds them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using static NetworkManager;
using System;

public class WalletModal : ModalUI
{
  
    public CardFactories cardFactories;
    public GameObject walletModal;
    ScrollView list;
    public Texture2D deleteIcon;
    /// <summary>
    /// Listing element for each full wallet id; it blocks duplicate listings and lets a wallet's
    /// card be removed by id.
    /// </summary>
    Dictionary<string,VisualElement> wallets = new Dictionary<string,VisualElement>();
    VisualElement walletSelection;
    DropdownField walletSelectionList;
    public float scrollSpeed = 300;

    /// <summary>
    /// Maps address to prefix and is filled during refresh. For "p:a1" it holds a1 → p, so choosing
    /// a1 sends "p:a1".
    /// </summary>
    Dictionary<string, string> walletPrefixes = new Dictionary<string, string>();

    public override void OnEnable()
    {
        base.OnEnable();
        var root = GetComponent<UIDocument>().rootVisualElement;
        list = root.Q<ScrollView>("WalletList");
        var addWallet = root.Q<Button>("WalletManagmentModal_AddWallet");

        addWallet.clicked += OpenCoinbaseConnectUI;
        
        var refreshButton = root.Q<Button>("WalletManagementModal_Refresh");

        refreshButton.clicked += RefreshWalletList;

        walletSelectionList = root.Q<DropdownField>("WalletSelect");

        RefreshWalletList();
        if (Configurations.instance.networkConfiguration == Configurations.NetworkConfiguration.Backup)
        {
            addWallet.style.display = DisplayStyle.Flex;
        }
        fixScrollSpeeds(list);

        NetworkManager.Instance()._analyticCRUD.WalletListOpenedEvent();


    }

    async void UpdatePreferredWallet(ChangeEvent<string> evt)
    {
        // The local preferred wallet changes only when the id the server returns is one the user
        // holds.
        string update = await NetworkManager.Instance()._userCRUD.updatePreferredWalletAsync($"{walletPrefixes[evt.newValue]}:{evt.newValue}");
        if (NetworkManager.Instance().currentUserWallet.wallets.Contains(update))
        {
            NetworkManager.Instance().currentUserWallet.preferredWallet = update;
        }

    }

    public void RefreshWalletList()
    {

        // Detaching the callback first stops the index set from server data below from being sent
        // back as a user choice. The callback is attached again when the refresh completes.
        walletSelectionList.UnregisterValueChangedCallback(UpdatePreferredWallet);
        NetworkManager.Instance()._userCRUD.refreshWallets(delegate (WalletBundleDto newWallets)
        {
            wallets.Clear();
            list.contentContainer.Clear();
            foreach (string walletId in newWallets.wallets)
            {
             
           
              
                // The dictionary was just cleared, so each id gets a fresh listing here.
                AddWalletToList(walletId);
                
            }

            walletSelectionList.choices = newWallets.wallets.ConvertAll(delegate (string wallet)
            {
                // Each id is split at its colon. A later entry for the same address overwrites the
                // earlier prefix.
                string[] wallet_asset = wallet.Split(':');
                if (walletPrefixes.ContainsKey(wallet_asset[1]))
                {
                    walletPrefixes[wallet_asset[1]] = wallet_asset[0];
                }
                else
                {
                    walletPrefixes.Add(wallet_asset[1], wallet_asset[0]);
                }
                return wallet_asset[1];
            });
            if(newWallets.preferredWallet != null && newWallets.preferredWallet != "")
            {
                // Selects the address part of the stored preference.
                walletSelectionList.index = walletSelectionList.choices.IndexOf(newWallets.preferredWallet.Split(':')[1]);
            }
            walletSelectionList.RegisterValueChangedCallback(UpdatePreferredWallet);
        }, ToasterFactory.Instance().GlobalErrorToaster);

    }

    private void fixScrollSpeeds(VisualElement elem)
    {

        ScrollView scroll = elem.Q<ScrollView>();
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // When the content is taller than the viewport, each wheel step moves scrollSpeed pixels
        // per unit of delta (300 for a delta of 1) and stops bubbling. Otherwise the event is
        // swallowed so nothing else scrolls.
        scroll.RegisterCallback(delegate (WheelEvent evt)
        {
            if (scroll.contentRect.height < scroll.contentContainer.contentRect.height)
            {
                scroll.scrollOffset = new Vector2(0f, scroll.scrollOffset.y + scrollSpeed * evt.delta.y);
                evt.StopPropagation();
            }
            else
            {
                evt.StopImmediatePropagation();
            }
        });

    }

    public override void OnDisable()
    {
        base.OnDisable();
        wallets.Clear();
        list.contentContainer.Clear();
        walletSelectionList.UnregisterValueChangedCallback(UpdatePreferredWallet);

    }

    public void OpenCoinbaseConnectUI()
    {
        walletModal.gameObject.SetActive(true);
        walletModal.GetComponentInChildren<ConnectWalletModal>().DisplayCoinbaseQR();
    }

    public void walletDisconnected(string walletId)
    {
       // The listing disappears before the server answers; the failure handler decides whether it
       // comes back.
       wallets[walletId].RemoveFromHierarchy();
        wallets.Remove(walletId);
        NetworkManager.Instance()._userCRUD.RemoveWalletAsync(walletId, delegate ()
        {
            RemoveWalletFromList(walletId);
            ToasterFactory.Instance().GlobalToaster("Removed wallet.", ToasterFactory.AlertLevel.success);
        }, delegate (NetworkResponse resp)
        {
            checkWalletDeleteError(resp, walletId);
        });



    }

    /// <summary>
    /// An error containing 410 is treated as a completed removal. Any other error is shown and the
    /// wallet's listing is restored.
    /// </summary>
    private void checkWalletDeleteError(NetworkResponse response, string walletId)
    {
        //if the asset could not be found, then the wallet will be forcably removed.
        if (!response.error.Contains("410"))
        {
            ToasterFactory.Instance().GlobalErrorToaster(response);
            AddWalletToList(walletId);
        }
        else
        {
          
            ToasterFactory.Instance().GlobalToaster("Removed wallet.", ToasterFactory.AlertLevel.success);
            RemoveWalletFromList(walletId);
        }

    }
    public void AddWalletToList(string walletId)
    {
        // A listing is created only for an id not already shown, but the id is always made present
        // in currentUserWallet, so repeated calls add no duplicates.
        if (wallets == null || !wallets.ContainsKey(walletId))
         {
        Action deleteCallback = () =>
        {
            // The confirmation shows only the address part after the colon; confirming calls
            // walletDisconnected.
            ToasterFactory.Instance().GlobalConfirm("Are you sure you want to delete this wallet?", "Wallet Address: " +  walletId.Split(":")[1], delegate
            {
                this.walletDisconnected(walletId);
            }, null,
               "Confirm", "Cancel", "Removing this wallet will also remove all contained collectables from your creations.", this.deleteIcon);


        };
            VisualElement wallet = cardFactories.InstantiateWalletListing(walletId, deleteCallback);
            wallets.Add(walletId, wallet);
            list.contentContainer.Add(wallet);

        }
        if (!NetworkManager.Instance().currentUserWallet.wallets.Contains(walletId))
        {
            NetworkManager.Instance().currentUserWallet.wallets.Add(walletId);
        }
    }

    /// <summary>
    /// Works even if the id is already gone from either collection, as happens after
    /// walletDisconnected removes the listing early.
    /// </summary>
    private void RemoveWalletFromList(string walletId)
    {
        if (wallets.ContainsKey(walletId))
        {
            wallets[walletId].RemoveFromHierarchy();
            wallets.Remove(walletId);
        }
        if (NetworkManager.Instance().currentUserWallet.wallets.Contains(walletId))
        {
            NetworkManager.Instance().currentUserWallet.wallets.Remove(walletId);
        }
    }
}
