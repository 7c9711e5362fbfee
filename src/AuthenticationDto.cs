/*
 * Holds a signed-in user's auth token, profile fields and wallet bundle.
 */
using UnityEngine;

[System.Serializable]
public class AuthenticationDto
{
  public string authToken;
  public string username;
  public string userId;
  public string icon;
  public string status;
  public string userEmail;
  public WalletBundleDto walletBundle;
}
