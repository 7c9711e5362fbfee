/*
 * Lists a user's wallets and the preferred one, both empty by default.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class WalletBundleDto
{
  public string preferredWallet = "";
  public List<string> wallets = new List<string>();
}
