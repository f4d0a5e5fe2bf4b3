/*
 * Lets the player pick a nation and, when that nation has regions, a region, then hands both to
 * onClickDone. Start preselects a nation in this order: defaultNation, then the detected country
 * code, then "US", then the first entry. Country selections go through one handler, which resets
 * the region and rebuilds the region list. A name is shown in its native form when the current
 * language maps to that nation, and selected strings are matched back to nations and regions by
 * that same localized name.
 */
using System;
using System.Linq;
using Drasania.Net;
using UnityEngine;

public class LoginFlowNation : Popup
{
    /// <summary>
    /// Receives the chosen nation and region. The region is null for a nation that has no regions.
    /// </summary>
    public Action<Nation, Region> onClickDone;
    public Action onClickCancel;
    
    [SerializeField] private DropDownList countryDropDownList;
    [SerializeField] private DropDownList regionDropDownList;
    [SerializeField] private GameObject regionLabel;
    [SerializeField] private GameObject regionDropDownButton;
    
    private Nation nation;
    private Region region;
    /// <summary>
    /// Ids used for preselection. They are read in Start, so they must be set before it runs.
    /// </summary>
    public string defaultNation;
    public string defaultRegion;
    
    override protected void Start()
    {
        base.Start();
        regionLabel.SetActive(false);
        regionDropDownButton.SetActive(false);
        
        Action<string> onNationSelect = (nationStr) => {
            if(string.IsNullOrEmpty(nationStr)) return;
            
            // The dropdown reports display strings, so the nation is found by comparing localized
            // names. LINQ First throws if no name matches.
            var newNation = Nation.nations.First(n => GetLocalizedNationName(n) == nationStr);
            // Reselecting the current nation returns early and keeps the region already chosen.
            if (newNation == nation) { return; }
            this.nation = newNation;
            
            // Any nation change clears the region, so a region from the previous nation is never
            // submitted.
            this.region = null;
            var regionSelectionNecessary = this.nation.regions.Any();
            regionLabel.SetActive(regionSelectionNecessary);
            regionDropDownButton.SetActive(regionSelectionNecessary);
            if (regionSelectionNecessary)
            {
                regionDropDownList.onSelect = (regionStr) => {
                    if(string.IsNullOrEmpty(nationStr)) return;
                    this.region = nation.regions.First(r => GetLocalizedRegionName(nation, r) == regionStr);
                };
            
                var regionStrings = this.nation.regions.Select(r => GetLocalizedRegionName(nation, r)).ToList();
                // With no default region, the list shows a prompt and region stays null until the
                // player picks one.
                if (string.IsNullOrEmpty(defaultRegion)) {
                    regionDropDownList.Init(regionStrings, 0, Language.GetTranslatedText("LOGINFLOWNATION_SELECTREGION"));
                } else {
                    // FindIndex gives -1 for an unknown id, which is clamped to 0, so the first
                    // region is chosen. The handler is then called directly, so region is set
                    // without any user input.
                    var regionIndex = Mathf.Max(0, this.nation.regions.FindIndex(n => n.id == defaultRegion));
                    regionDropDownList.Init(regionStrings, regionIndex);
                    regionDropDownList.onSelect(regionStrings[regionIndex]);
                }
            }
        };
        
        // Example: with defaultNation empty and the detected code present in the list, that code's
        // index is used. If neither matches, "US" is tried, and if that is missing too, the -1 is
        // clamped to 0.
        int defaultIndex = Nation.nations.FindIndex(n => n.id == defaultNation);
        if (defaultIndex < 0) defaultIndex = Nation.nations.FindIndex(n => n.id == MonoSingleton<CountryDetection>.instance.countryCode);
        if (defaultIndex < 0) defaultIndex = Nation.nations.FindIndex(n => n.id == "US");
        defaultIndex = Mathf.Max(0, defaultIndex);
        
        countryDropDownList.Init(Nation.nations.Select(n => GetLocalizedNationName(n)).ToList(), defaultIndex);
        countryDropDownList.onSelect = onNationSelect;
        // The handler is invoked by hand for the preselected nation, so nation and the region
        // controls are set up before any user input.
        onNationSelect(GetLocalizedNationName(Nation.nations[defaultIndex]));
    }
    
    private string GetLocalizedNationName(Nation nation)
    {
        // The native name is used only when the current language's nation ids include this nation;
        // otherwise the plain name is used.
        return Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(nation.id) ? nation.TryGetNativeName() : nation.name;
    }
    
    private string GetLocalizedRegionName(Nation nation, Region region)
    {
        return Language.LanguageCodeToNationIds(Language.CurrentLanguage()).Contains(nation.id) ? region.TryGetNativeName() : region.name;
    }
    
    void OnClickDone()
    {
        // Done is ignored while either list is open.
        if (countryDropDownList.isOpen || regionDropDownList.isOpen)
        {
            return;
        }
        if (nation == null)
        {
            Alert.Show(Language.GetTranslatedText("LOGINFLOWNATION_PLEASESELECTNATION"), Alert.Type.Ok);
            return;
        }
        // A region is required only when the nation has regions.
        if (region == null && nation.regions.Count > 0)
        {
            Alert.Show(Language.GetTranslatedText("LOGINFLOWNATION_PLEASESELECTREGION"), Alert.Type.Ok);
            return;
        }
        DoBack();
        if(onClickDone != null)
        {
            onClickDone(nation, region);
        }
    }
    
    void OnClickCancel()
    {
        DoBack();
        if(onClickCancel != null)
        {
            onClickCancel();
        }
    }
    
    
    public void OnClickCountryDropDownButton()
    {
        // Opening one list closes the other, so at most one is open at a time.
        countryDropDownList.Toggle();
        if (regionDropDownList.isOpen)
        {
            regionDropDownList.Toggle();
        }
    }
    
    public void OnClickRegionDropDownButton()
    {
        regionDropDownList.Toggle();
        if (countryDropDownList.isOpen)
        {
            countryDropDownList.Toggle();
        }
    }
}
