/*
 * Records one navigation state: the screen layout, the center menu panel, the tab and any search,
 * user or scene details on show. Equals decides whether two states are the same page. ToString
 * gives a readable label built from the details object that matches the layout or panel.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using UnityEngine;

public class OpenedPage
{
  public MenuNavigationManager.MenuLayout centerPanel;
  public UIManager.ScreenLayout layout;
  public NavigationUI.navButtons tab;
  public SearchParameters searchDetails;
  public UserPageDto userDetails;
  public SceneDetailsDto sceneDetails;

  /// <summary>
  /// Only layout is required; the panel defaults to Home and the tab to None, and every details
  /// object starts null.
  /// </summary>
  public OpenedPage(
    UIManager.ScreenLayout newLayout,
    MenuNavigationManager.MenuLayout newPanel = MenuNavigationManager.MenuLayout.Home,
    NavigationUI.navButtons newTab = NavigationUI.navButtons.None)
  {
    layout = newLayout;
    centerPanel = newPanel; ;
    tab = newTab;
  }

  public override bool Equals(object obj)
  {
    //Check for null and compare run-time types.
    if ((obj == null) || !this.GetType().Equals(obj.GetType()))
    {
      return false;
    }
    else
    {
      var other = obj as OpenedPage;
      // Pages match only when their layouts match. The center panel matters only on the Menu
      // layout, and the tab is never compared.
      if (layout == other.layout)
      {
        if (layout == UIManager.ScreenLayout.Menu && centerPanel != other.centerPanel)
          return false;
        // Details are compared with != on reference types, so two pages holding separate details
        // objects with the same content are not equal; both being null passes.
        if ((searchDetails != null || other.searchDetails != null) && searchDetails != other.searchDetails)
          return false;
        if ((userDetails != null || other.userDetails != null) && userDetails != other.userDetails)
          return false;
        if ((sceneDetails != null || other.sceneDetails != null) && sceneDetails != other.sceneDetails)
          return false;
        return true;
      }
      return false;
    }
  }

  public override int GetHashCode()
  {
    return base.GetHashCode();
  }

  public override string ToString()
  {
    // The Editor label needs sceneDetails and its sceneDto to be set, the User panel needs
    // userDetails, and Search needs searchDetails; a null one throws. Layouts not listed here
    // return Unknown Page.
    switch (layout)
    {
      case UIManager.ScreenLayout.Editor:
        if (sceneDetails.sceneDto.id == null)
          return "New Creation";
        if (sceneDetails.sceneDto.creator != NetworkManager.Instance().currentUser)
          return "Viewing Creation " + sceneDetails.sceneDto.id;
        return "Editing Creation " + sceneDetails.sceneDto.id;
      case UIManager.ScreenLayout.Login:
        return "Login";
      case UIManager.ScreenLayout.Creation:
        return "Account Creation";
      case UIManager.ScreenLayout.Recovery:
        return "Account Recovery";
      case UIManager.ScreenLayout.Menu:
        switch (centerPanel)
        {
          case MenuNavigationManager.MenuLayout.User:
            return "Viewing Profile " + userDetails.user.id;
          case MenuNavigationManager.MenuLayout.Search:
            return "Searching " + searchDetails.pageTitle;
          case MenuNavigationManager.MenuLayout.Profile:
            return "Editing Profile";
          case MenuNavigationManager.MenuLayout.Leaderboard:
            return "Leaderboard";
          case MenuNavigationManager.MenuLayout.Home:
          default:
            return "Home";
        }
    }
    return "Unknown Page";
  }
}

/// <summary>
/// Describes a search page: its title, at most one value per filter kind, the card type to show and
/// the card size.
/// </summary>
public class SearchParameters
{
  public enum SearchFilter
  {
    associated_user_id,
    associated_user_name,
    content_name,
    interaction_date,
  }
  public string pageTitle;
  public Dictionary<SearchFilter, string> filters = new Dictionary<SearchFilter, string>();
  public CardFactories.CardType cardType;
  public float width;
  public float height;
}
