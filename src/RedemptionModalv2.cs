/*
 * Runs a UI Toolkit modal that redeems a code and sends the result to either a wallet address or
 * an email. OnEnable finds each panel by name and wires its buttons, then waits for the user's
 * wallet list. It binds the DynamicLabelTextEntry components by LabelHandle and picks the first
 * panel to show. Each Open* method swaps which panels use Flex display and sets the subheader step
 * text. OpenCodeEntry stores the chosen destination in `wallet`, and SubmitCode sends that with
 * the code. walletPrefixes keeps the prefix stripped from each address so the preferred wallet can
 * be matched again.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.GlobalIllumination;
using UnityEngine.UIElements;

public class RedemptionModalv2 : ModalUI
{
    private TextElement subHeader;
    private VisualElement methodSelect;
    private Button methodSelectWallet;
    private Button methodSelectEmail;


    private VisualElement walletConnection;
    private Button walletConnectionOpenConnect;
    private Button walletConnectionContinue;

    private VisualElement walletSelection;
    private DropdownField walletSelectionList;
    private Button walletSelectionContinue;

    private VisualElement emailConnection;
    private DynamicLabelTextEntry emailEntry;
    private DynamicLabelTextEntry emailConfirmEntry;
    private Button emailConnectionContinue;

    private VisualElement emailConfirm;
    private Button emailConfirmContinue;
    private DynamicLabelTextEntry emailConfirmDisplay;

    private VisualElement codeEntry;
    private DynamicLabelTextEntry codeInput;
    private Button codeSubmit;

    private VisualElement sentEntry;
    private TextElement collectibleName;
    private VisualElement collectibleIcon;

    /// <summary>
    /// Destination passed to SubmitRedeemable, set only by OpenCodeEntry; it holds either a wallet
    /// address or an email address.
    /// </summary>
    private string wallet;
    /// <summary>
    /// Set true by OpenEmailDisplay and false by OpenWalletSelection.
    /// </summary>
    private bool email;

    /// <summary>
    /// Keyed by the address shown in the dropdown, with the text before the colon as the value;
    /// rebuilt from each wallet refresh.
    /// </summary>
    private Dictionary<string, string> walletPrefixes = new Dictionary<string, string>();

    /// <summary>
    /// Used only by OpendWalletConnectModal to open the connect UI.
    /// </summary>
    public WalletModal walletModal;
    /// <summary>
    /// async void, so Unity does not wait for it: the handlers above the polling loop work at once,
    /// while the ones wired after it exist only once the wallet fetch has finished.
    /// </summary>
    async public override void OnEnable()
    {
        base.OnEnable();
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        subHeader = root.Q<TextElement>("SubHeader");
        methodSelect = root.Q<VisualElement>("MethodSelect");
        methodSelectEmail = methodSelect.Q<Button>("RedeemModal_MethodSelect_Email");
        methodSelectEmail.clicked += OpenEmailConnection;
        methodSelectWallet = methodSelect.Q<Button>("RedeemModal_MethodSelect_Wallet");
        methodSelectWallet.clicked += OpenWalletConnection;
        walletConnection = root.Q<VisualElement>("WalletConnection");
        walletConnectionContinue = walletConnection.Q<Button>("RedeemModal_WalletConnection_Continue");
        walletConnectionContinue.clicked += OpenWalletSelection;
        walletConnectionContinue.SetEnabled(false);
        walletConnectionOpenConnect = walletConnection.Q<Button>("RedeemModal_WalletConnect");
        walletConnectionOpenConnect.clicked += OpendWalletConnectModal;
        walletSelection = root.Q<VisualElement>("WalletSelection");
        walletSelectionList = walletSelection.Q<DropdownField>("WalletSelect");
        // Cleared by both the success and the error callback, so the polling loop below ends
        // either way.
        bool fetching = true;
        NetworkManager.Instance()._userCRUD.refreshWallets((newWallets) => {
            walletSelectionList.choices = newWallets.wallets.ConvertAll((wallet) =>
            {
                // Each entry is "prefix:address", for example "p:A" gives the dropdown choice "A"
                // and walletPrefixes["A"] = "p".
                string[] split = wallet.Split(':');
                // A repeated address keeps the last prefix seen, while the dropdown still lists it
                // once per entry.
                if (walletPrefixes.ContainsKey(split[1]))
                {
                    walletPrefixes[split[1]] = split[0];
                }
                else
                {
                    walletPrefixes.Add(split[1], split[0]);
                }
                return split[1];
            });
            // The preferred wallet is "prefix:address"; FindIndex returns -1 when it is missing or
            // null, and the next check falls back to the first entry.
            walletSelectionList.index = walletSelectionList.choices.FindIndex((address) => $"{walletPrefixes[address]}:{address}" == newWallets.preferredWallet);

            if (walletSelectionList.index < 0)
            {
                walletSelectionList.index = 0;
            }
            fetching = false;
        }, resp => {
            ToasterFactory.Instance().GlobalErrorToaster(resp);
            fetching = false; 
        });

        // Polls one yield at a time until a callback clears the flag or play mode stops; the
        // start-panel choice below reads choices, which are filled only inside the callback.
        while (fetching && Application.isPlaying)
        {
            await Task.Yield();
        }

        walletSelectionContinue = walletSelection.Q<Button>("RedeemModal_WalletSelection_Continue");
        // The dropdown value is the bare address, without its prefix.
        walletSelectionContinue.clicked += () =>
        {
            OpenCodeEntry(walletSelectionList.value);
        };

        emailConnection = root.Q<VisualElement>("EmailConnection");
        emailConnectionContinue = emailConnection.Q<Button>("RedeemModal_EmailConnection_Continue");
        emailConnectionContinue.clicked += () => {
            // ValidateEmails enables this button when both fields are empty, so an empty email is
            // caught here instead.
            if(emailEntry.GetValue() == "")
            {
                emailEntry.SetErrorValue("Please enter an email");
                return;
            }
            OpenCodeEntry(emailEntry.GetValue());
         };

        emailConfirm = root.Q<VisualElement>("EmailConfirm");
        emailConfirmContinue = root.Q<Button>("RedeemModal_EmailConfirm_Continue");
        emailConfirmContinue.clicked += () => {
            OpenCodeEntry(emailConfirmDisplay.GetValue());
        };

        codeEntry = root.Q<VisualElement>("CodeEntry");
        codeSubmit = codeEntry.Q<Button>("RedeemModal_Submit");
        codeSubmit.clicked += () =>
        {
            SubmitCode(codeInput.GetValue());
        };

        sentEntry = root.Q<VisualElement>("SentMessage");
        collectibleIcon = sentEntry.Q<VisualElement>("CollectibleIcon");
        collectibleName = sentEntry.Q<TextElement>("CollectibleName");

        // Entries come from components on this GameObject and are matched by LabelHandle; each
        // pass yields a frame, so binding is spread over several frames.
        DynamicLabelTextEntry[] entries = GetComponents<DynamicLabelTextEntry>();
        foreach (DynamicLabelTextEntry entry in entries)
        {
            if (entry.LabelHandle == "CodeEntry")
            {
                codeInput = entry;
                codeInput.updateFunction = ValidateCode;
            }
            if (entry.LabelHandle == "EmailEntry")
            {
                emailEntry = entry;
                emailEntry.updateFunction = ValidateEmails;
            }
            if (entry.LabelHandle == "EmailConfirmEntry")
            {
                emailConfirmEntry = entry;
                emailConfirmEntry.updateFunction = ValidateEmails;
            }
            if (entry.LabelHandle == "EmailConfirmDisplay")
            {
                emailConfirmDisplay = entry;
                // Read-only field that shows the stored user email on the confirmation panel.
                emailConfirmDisplay.fieldEnabled = false;
            }
            await Task.Yield();
        }
        // Start panel: with no wallets and no stored email, the method-select panel is shown and
        // the method returns; with no wallets but an email, the email confirmation panel is shown;
        // with any wallet, wallet selection is shown.
        string userEmail = NetworkManager.Instance().currentUserEmail;
        if(walletSelectionList.choices.Count == 0)
        {
            if(userEmail == "" || userEmail == null) {
                methodSelect.style.display = DisplayStyle.Flex;    
                subHeader.text = " - Enter Email";
                return;
            }
        }
        if(walletSelectionList.choices.Count == 0)
        {
            emailConfirmDisplay.UpdateValue(userEmail);
            OpenEmailDisplay();
        }
        else {
            walletSelection.style.display = DisplayStyle.Flex;
            OpenWalletSelection();
        }

    }

    /// <summary>
    /// Shows a spinner over the "Modal" element until one of the callbacks removes it, then sends
    /// the code with the destination chosen in OpenCodeEntry.
    /// </summary>
    private void SubmitCode(string code)
    {
        VisualElement modal = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("Modal");
        LoadingOverlay.AddSpinner(modal);
        NetworkManager.Instance()._notifcationCRUD.SubmitRedeemable(
            code,
            wallet,
            (title, iconUrl) => {
                codeInput.UpdateValue("");
                LoadingOverlay.RemoveSpinner(modal);
                ToasterFactory.Instance().GlobalToaster("Redeemed Successfully!", ToasterFactory.AlertLevel.success);
                OpenSentMessage(iconUrl, title);
                // When the destination is the email typed in the entry field, it becomes the
                // current user email, so the next opening goes straight to the email confirmation
                // panel.
                if(wallet == emailEntry.GetValue())
                {
                    NetworkManager.Instance().currentUserEmail = wallet;
                }
            },
            resp => {
                LoadingOverlay.RemoveSpinner(modal);
                // Error text containing "<" is logged as a warning instead of being shown; empty
                // or null text shows nothing, and any other text is shown as an error toast.
                if (resp.textData != null && resp.textData.Contains("<"))
                {
                    Debug.LogWarning(resp.textData);
                    return;
                }
                if (resp.textData != null && resp.textData != "")
                {
                    ToasterFactory.Instance().GlobalToaster(resp.textData, ToasterFactory.AlertLevel.error);
                }
            }
        );
    }

    /// <summary>
    /// The name appears at once, while the icon arrives later from the async image fetch.
    /// </summary>
    private void OpenSentMessage(string icon, string name)
    {
        codeEntry.style.display = DisplayStyle.None;
        sentEntry.style.display = DisplayStyle.Flex;
        subHeader.text = " - Sent";
        NetworkManager.Instance()._assetCRUD.GetImage(icon, resp => {
            collectibleIcon.style.backgroundImage = resp; 
        }, ToasterFactory.Instance().GlobalErrorToaster);
        collectibleName.text = name;
    }

    private void ValidateCode()
    {
        emailConnectionContinue.SetEnabled(codeInput.HasValue());
    }

    private void ValidateEmails()
    {
        bool shouldRestrict = false;
        if (emailEntry.HasValue())
        {
            string pattern = @"^[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*@[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*$";
            Regex regex = new Regex(pattern);
            if (!regex.IsMatch(emailEntry.GetValue()))
            {
                emailEntry.SetErrorValue("Please enter a valid email");
                shouldRestrict = true;
            }
        }
        if (emailConfirmEntry.HasValue())
        {
            string pattern = @"^[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*@[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*$";
            Regex regex = new Regex(pattern);
            if (!regex.IsMatch(emailConfirmEntry.GetValue()))
            {
                emailConfirmEntry.SetErrorValue("Please enter a valid email");
                shouldRestrict = true;
            }
        }
        if (!shouldRestrict)
        {
            if(emailEntry.HasValue() || emailConfirmEntry.HasValue())
            {
                if (!emailEntry.GetValue().Equals(emailConfirmEntry.GetValue()))
                {
                    emailEntry.SetErrorValue("Emails do not match");
                    emailConfirmEntry.SetErrorValue("Emails do not match");
                    shouldRestrict = true;
                }
            }
        }
        // Errors are cleared only when every check passed, so a failing field keeps its message.
        if (!shouldRestrict)
        {
            emailEntry.SetErrorValue(null);
        }
        if (!shouldRestrict)
        {
            emailConfirmEntry.SetErrorValue(null);
        }
        // Continue is enabled exactly when no check failed.
        emailConnectionContinue.SetEnabled(!shouldRestrict);
    }

    private void OpenEmailDisplay()
    {
        subHeader.text = " - User Email";
        emailConfirm.style.display = DisplayStyle.Flex;
        email = true;
    }
    
    private void OpenWalletSelection()
    {
        subHeader.text = " - User Wallet";
        walletConnection.style.display = DisplayStyle.None;
        walletSelection.style.display = DisplayStyle.Flex;
        email = false;
    }

    private void OpendWalletConnectModal()
    {
        walletModal.OpenCoinbaseConnectUI();
    }

    /// <summary>
    /// Hides all three source panels whatever was showing, so the wallet, email-entry and
    /// email-confirm paths all share this step.
    /// </summary>
    private void OpenCodeEntry(string selectedWallet)
    {
        walletSelection.style.display = DisplayStyle.None;
        emailConfirm.style.display = DisplayStyle.None;
        emailConnection.style.display = DisplayStyle.None;
        codeEntry.style.display = DisplayStyle.Flex;
        subHeader.text = " - Enter Code";
        wallet = selectedWallet;
    }

    private void OpenWalletConnection()
    {
        subHeader.text = " - Connect Wallet";
        methodSelect.style.display = DisplayStyle.None;
        walletConnection.style.display = DisplayStyle.Flex;
    }

    private void OpenEmailConnection()
    {
        subHeader.text = " - Enter Email";
        methodSelect.style.display = DisplayStyle.None;
        emailConnection.style.display = DisplayStyle.Flex;
    }
}
