/*
 * Edits a PdbUserClaimMapping in a modal WPF dialog. Each mapped setting has a combo box that
 * chooses how it is mapped, plus text boxes or region lists for the claim type and value. The
 * constructor fills every combo from one of three shared description arrays built from enum
 * values, and points each paired text box's DataContext at its combo. Window_Loaded creates a
 * default mapping if none is set and copies it into the controls; Regions must be assigned before
 * then. OK_Button_Click writes the controls back into the same object and sets DialogResult only
 * if every step succeeds; otherwise it logs and shows the error and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using log4net;
using CmnGeneral;
using PdbDataModel;
using PdbLoginCommon;

namespace SelreLix {
  public partial class UserClaimMappingWPF : System.Windows.Window {
    /// <summary>
    /// Logger named after this window's type; only the catch block in OK_Button_Click uses it.
    /// </summary>
    private static readonly ILog log=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Holds one description per UserNameType value, in enum order, created once per window. A
    /// combo's SelectedItem has to be one of these exact instances, so Window_Loaded finds the
    /// selection in this array instead of creating a new description.
    /// </summary>
    protected readonly UserNameTypeDescription[] m_UserNameTypeDescription=Enum.GetValues(typeof(PdbUserClaimMapping.UserNameType))
      .Cast<PdbUserClaimMapping.UserNameType>()
      .Select(v => new UserNameTypeDescription {MapType=v}).ToArray();
    /// <summary>
    /// The mapping being edited. If it is still null when the window loads, Window_Loaded creates a
    /// default one. OK_Button_Click changes this same object in place, so anyone holding the
    /// reference sees the edits, including any made before a failed OK.
    /// </summary>
    public PdbUserClaimMapping UserClaimMapping { get; set; }

    /// <summary>
    /// Wraps one UserNameType so a combo can show readable text through ToString and can expose
    /// whether a claim type is needed.
    /// </summary>
    protected class UserNameTypeDescription {
      public PdbUserClaimMapping.UserNameType MapType { get; set; }
      public Visibility ClaimVisibility {
        get {
          // Only BasedOnClaim needs a claim type. RandomID needs no extra input, so its claim
          // field is collapsed.
          return MapType == PdbUserClaimMapping.UserNameType.BasedOnClaim ? Visibility.Visible : Visibility.Collapsed;
        }
      }
      /// <summary>
      /// Gives the label shown for each enum value.
      /// </summary>
      public override string ToString() {
        switch(MapType) {
          case PdbUserClaimMapping.UserNameType.RandomID: return "Random ID";
          case PdbUserClaimMapping.UserNameType.BasedOnClaim: return "Based on claim";
          // A UserNameType value with no case here throws, so every new enum member needs its own
          // case.
          default: throw DebugHelp.NEW_EXCEPTION("Unknown user name type ({0})!",MapType);
        };
      }
    };

    /// <summary>
    /// One description per ValueType value, shared by all the value-mapped combos in the window.
    /// </summary>
    protected readonly ValueTypeDescription[] m_ValueTypeDescription=Enum.GetValues(typeof(PdbUserClaimMapping.ValueType))
      .Cast<PdbUserClaimMapping.ValueType>()
      .Select(v => new ValueTypeDescription { MapType=v }).ToArray();

    /// <summary>
    /// Wraps one ValueType. For the three handled types the two visibilities never overlap:
    /// DefaultValue shows only the value field, while DefaultClaim and SetClaim show only the claim
    /// field.
    /// </summary>
    protected class ValueTypeDescription {
      public PdbUserClaimMapping.ValueType MapType { get; set; }
      /// <summary>
      /// DefaultClaim and SetClaim both read a claim, so both need the claim type.
      /// </summary>
      public Visibility ClaimVisibility {
        get {
          switch(MapType) {
            case PdbUserClaimMapping.ValueType.DefaultClaim:
            case PdbUserClaimMapping.ValueType.SetClaim:
              return Visibility.Visible;
            default:
              return Visibility.Collapsed;
          }
        }
      }
      public Visibility ValueVisibility {
        get {
          return MapType == PdbUserClaimMapping.ValueType.DefaultValue ? Visibility.Visible : Visibility.Collapsed;
        }
      }
      /// <summary>
      /// A ValueType with no case here throws, as in the user name description.
      /// </summary>
      public override string ToString() {
        switch(MapType) {
          case PdbUserClaimMapping.ValueType.DefaultValue: return "Default: value";
          case PdbUserClaimMapping.ValueType.DefaultClaim: return "Default: claim";
          case PdbUserClaimMapping.ValueType.SetClaim: return "Set: claim";
          default: throw DebugHelp.NEW_EXCEPTION("Unknown value type ({0})!",MapType);
        };
      }
    };

    /// <summary>
    /// One description per ConditionType value. The privilege combos and the feature-flag combos
    /// all share this array.
    /// </summary>
    protected readonly ConditionTypeDescription[] m_ConditionTypeDescription=Enum.GetValues(typeof(PdbUserClaimMapping.ConditionType))
      .Cast<PdbUserClaimMapping.ConditionType>()
      .Select(v => new ConditionTypeDescription { MapType=v }).ToArray();

    /// <summary>
    /// Wraps one ConditionType. DefaultOff and DefaultOn need no input, the ...Present types need a
    /// claim type, and the ...Contains types need both a claim type and a value.
    /// </summary>
    protected class ConditionTypeDescription {
      public PdbUserClaimMapping.ConditionType MapType { get; set; }
      public Visibility ClaimVisibility {
        get {
          switch(MapType) {
            case PdbUserClaimMapping.ConditionType.DefaultClaimPresent:
            case PdbUserClaimMapping.ConditionType.DefaultClaimContains:
            case PdbUserClaimMapping.ConditionType.SetClaimPresent:
            case PdbUserClaimMapping.ConditionType.SetClaimContains:
              return Visibility.Visible;
            default:
              return Visibility.Collapsed;
          }
        }
      }
      /// <summary>
      /// Only the ...Contains types compare against a value, so the value field stays collapsed for
      /// the other four.
      /// </summary>
      public Visibility ValueVisibility {
        get {
          switch(MapType) {
            case PdbUserClaimMapping.ConditionType.DefaultClaimContains:
            case PdbUserClaimMapping.ConditionType.SetClaimContains:
              return Visibility.Visible;
            default:
              return Visibility.Collapsed;
          }
        }
      }
      /// <summary>
      /// A ConditionType with no case here throws, so each new member needs a label.
      /// </summary>
      public override string ToString() {
        switch(MapType) {
          case PdbUserClaimMapping.ConditionType.DefaultOff: return "Default: off";
          case PdbUserClaimMapping.ConditionType.DefaultOn: return "Default: on";
          case PdbUserClaimMapping.ConditionType.DefaultClaimPresent: return "Default: if claim present";
          case PdbUserClaimMapping.ConditionType.DefaultClaimContains: return "Default: if claim contains";
          case PdbUserClaimMapping.ConditionType.SetClaimPresent: return "Set: if claim present";
          case PdbUserClaimMapping.ConditionType.SetClaimContains: return "Set: if claim contains";
          default: throw DebugHelp.NEW_EXCEPTION("Unknown condition type ({0})!",MapType);
        };
      }
    };

    /// <summary>
    /// Regions offered in the region combo and the retrieval list. This must be non-null when the
    /// window loads: Enumerable.Union throws ArgumentNullException for a null second sequence, and
    /// the retrieval loop iterates over it.
    /// </summary>
    public PdbDataContext.RegionInfo[] Regions { get; set; }

    /// <summary>
    /// Only wires item sources and binding contexts; no mapping data is read here. UserClaimMapping
    /// and Regions can therefore be assigned after construction, as long as that happens before the
    /// window loads.
    /// </summary>
    public UserClaimMappingWPF() {
      InitializeComponent();
      UsernameType_ComboBox.ItemsSource=m_UserNameTypeDescription;
      // Setting the combo as DataContext makes bindings on the text box resolve against the combo,
      // for example its SelectedItem, rather than against the window.
      UsernameClaim_TextBox.DataContext=UsernameType_ComboBox;

      // Sharing one description array among several combos works because no description is changed
      // after construction, and each combo keeps its own selection.
      AdministratorCondition_ComboBox.ItemsSource=m_ConditionTypeDescription;
      AdministratorConditionClaim_TextBox.DataContext=AdministratorCondition_ComboBox;
      AdministratorConditionValue_TextBox.DataContext=AdministratorCondition_ComboBox;

      FormsDesignerCondition_ComboBox.ItemsSource=m_ConditionTypeDescription;
      FormsDesignerConditionClaim_TextBox.DataContext=FormsDesignerCondition_ComboBox;
      FormsDesignerConditionValue_TextBox.DataContext=FormsDesignerCondition_ComboBox;

      ManagerCondition_ComboBox.ItemsSource=m_ConditionTypeDescription;
      ManagerConditionClaim_TextBox.DataContext=ManagerCondition_ComboBox;
      ManagerConditionValue_TextBox.DataContext=ManagerCondition_ComboBox;

      PowerUserCondition_ComboBox.ItemsSource=m_ConditionTypeDescription;
      PowerUserConditionClaim_TextBox.DataContext=PowerUserCondition_ComboBox;
      PowerUserConditionValue_TextBox.DataContext=PowerUserCondition_ComboBox;

      UserCondition_ComboBox.ItemsSource=m_ConditionTypeDescription;
      UserConditionClaim_TextBox.DataContext=UserCondition_ComboBox;
      UserConditionValue_TextBox.DataContext=UserCondition_ComboBox;

      TechnicianCondition_ComboBox.ItemsSource=m_ConditionTypeDescription;
      TechnicianConditionClaim_TextBox.DataContext=TechnicianCondition_ComboBox;
      TechnicianConditionValue_TextBox.DataContext=TechnicianCondition_ComboBox;

      RegionType_ComboBox.ItemsSource=m_ValueTypeDescription;
      // Chained assignment: both the claim text box and the region combo take RegionType_ComboBox
      // as their DataContext.
      RegionClaim_TextBox.DataContext=Regions_ComboBox.DataContext=RegionType_ComboBox;

      RetrievalType_ComboBox.ItemsSource=m_ValueTypeDescription;
      // The retrieval claim box and the region list both take RetrievalType_ComboBox as their
      // DataContext.
      RetrievalClaim_TextBox.DataContext=RetrievalRegions_ListBox.DataContext=RetrievalType_ComboBox;

      // These seven combos get no DataContext pairing here. Each has one text box whose meaning
      // depends on the selected ValueType, as Window_Loaded and OK_Button_Click handle.
      FullName_ComboBox.ItemsSource=m_ValueTypeDescription;
      Description_ComboBox.ItemsSource=m_ValueTypeDescription;
      Phone_ComboBox.ItemsSource=m_ValueTypeDescription;
      Email_ComboBox.ItemsSource=m_ValueTypeDescription;
      Custom1_ComboBox.ItemsSource=m_ValueTypeDescription;
      Custom2_ComboBox.ItemsSource=m_ValueTypeDescription;
      Custom3_ComboBox.ItemsSource=m_ValueTypeDescription;

      OnlyOwnJobs_ComboBox.ItemsSource=m_ConditionTypeDescription;
      OnlyOwnJobsClaim_TextBox.DataContext=OnlyOwnJobs_ComboBox;
      OnlyOwnJobsValue_TextBox.DataContext=OnlyOwnJobs_ComboBox;

      HideAssetTree_ComboBox.ItemsSource=m_ConditionTypeDescription;
      HideAssetTreeClaim_TextBox.DataContext=HideAssetTree_ComboBox;
      HideAssetTreeValue_TextBox.DataContext=HideAssetTree_ComboBox;

      HideAddressBook_ComboBox.ItemsSource=m_ConditionTypeDescription;
      HideAddressBookClaim_TextBox.DataContext=HideAddressBook_ComboBox;
      HideAddressBookValue_TextBox.DataContext=HideAddressBook_ComboBox;

      RestrictJobProperties_ComboBox.ItemsSource=m_ConditionTypeDescription;
      RestrictJobPropertiesClaim_TextBox.DataContext=RestrictJobProperties_ComboBox;
      RestrictJobPropertiesValue_TextBox.DataContext=RestrictJobProperties_ComboBox;

      RestrictToRegion_ComboBox.ItemsSource=m_ConditionTypeDescription;
      RestrictToRegionClaim_TextBox.DataContext=RestrictToRegion_ComboBox;
      RestrictToRegionValue_TextBox.DataContext=RestrictToRegion_ComboBox;

      ViewerAccount_ComboBox.ItemsSource=m_ConditionTypeDescription;
      ViewerAccountClaim_TextBox.DataContext=ViewerAccount_ComboBox;
      ViewerAccountValue_TextBox.DataContext=ViewerAccount_ComboBox;

      EnableCompliance_ComboBox.ItemsSource=m_ConditionTypeDescription;
      EnableComplianceClaim_TextBox.DataContext=EnableCompliance_ComboBox;
      EnableComplianceValue_TextBox.DataContext=EnableCompliance_ComboBox;
    }

    /// <summary>
    /// Fills every control from UserClaimMapping. Null claim strings are shown as empty text, so
    /// after loading no text box holds null.
    /// </summary>
    private void Window_Loaded(object sender,RoutedEventArgs e) {
      // Builds r by putting a pseudo-region with a fixed GUID string and the name All Regions in
      // front of Regions. Union is deferred and drops duplicates. r is enumerated both by the
      // combo and by the lookup below, and both passes return the same object instances, so the
      // selected item is one the combo holds.
      var r=(new PdbDataContext.RegionInfo[1] { new PdbDataContext.RegionInfo { GUID="REGION_CRS_____",Name="All Regions" }}).Union(Regions);
      Regions_ComboBox.ItemsSource=r;

      // The retrieval list shows only the real regions, without the pseudo entry.
      RetrievalRegions_ListBox.ItemsSource=Regions;

      if(UserClaimMapping==null) UserClaimMapping=new PdbUserClaimMapping();   // Create a default
      UserClaimMapping.PopulateMembers();     // Make sure that all members are initialized to their default values

      // SingleOrDefault returns null when no description matches, which leaves the combo without a
      // selection. OK_Button_Click then throws when it reads MapType from that combo, and the
      // catch shows the error.
      UsernameType_ComboBox.SelectedItem=m_UserNameTypeDescription.Where(t => t.MapType==UserClaimMapping.UserName.MapType).SingleOrDefault();
      UsernameClaim_TextBox.Text=UserClaimMapping.UserName.ClaimType??"";

      // Each privilege condition fills three controls: the condition type, the claim type and the
      // value.
      AdministratorCondition_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.PrivilegeLevel.AdministratorCondition.MapType).SingleOrDefault();
      AdministratorConditionClaim_TextBox.Text=UserClaimMapping.PrivilegeLevel.AdministratorCondition.ClaimType??"";
      AdministratorConditionValue_TextBox.Text=UserClaimMapping.PrivilegeLevel.AdministratorCondition.ClaimValue??"";

      FormsDesignerCondition_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.PrivilegeLevel.FormsDesignerCondition.MapType).SingleOrDefault();
      FormsDesignerConditionClaim_TextBox.Text=UserClaimMapping.PrivilegeLevel.FormsDesignerCondition.ClaimType??"";
      FormsDesignerConditionValue_TextBox.Text=UserClaimMapping.PrivilegeLevel.FormsDesignerCondition.ClaimValue??"";

      ManagerCondition_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.PrivilegeLevel.ManagerCondition.MapType).SingleOrDefault();
      ManagerConditionClaim_TextBox.Text=UserClaimMapping.PrivilegeLevel.ManagerCondition.ClaimType??"";
      ManagerConditionValue_TextBox.Text=UserClaimMapping.PrivilegeLevel.ManagerCondition.ClaimValue??"";

      PowerUserCondition_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.PrivilegeLevel.PowerUserCondition.MapType).SingleOrDefault();
      PowerUserConditionClaim_TextBox.Text=UserClaimMapping.PrivilegeLevel.PowerUserCondition.ClaimType??"";
      PowerUserConditionValue_TextBox.Text=UserClaimMapping.PrivilegeLevel.PowerUserCondition.ClaimValue??"";

      UserCondition_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.PrivilegeLevel.UserCondition.MapType).SingleOrDefault();
      UserConditionClaim_TextBox.Text=UserClaimMapping.PrivilegeLevel.UserCondition.ClaimType??"";
      UserConditionValue_TextBox.Text=UserClaimMapping.PrivilegeLevel.UserCondition.ClaimValue??"";

      TechnicianCondition_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.PrivilegeLevel.TechnicianCondition.MapType).SingleOrDefault();
      TechnicianConditionClaim_TextBox.Text=UserClaimMapping.PrivilegeLevel.TechnicianCondition.ClaimType??"";
      TechnicianConditionValue_TextBox.Text=UserClaimMapping.PrivilegeLevel.TechnicianCondition.ClaimValue??"";

      RegionType_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.Region.MapType).SingleOrDefault();
      RegionClaim_TextBox.Text=UserClaimMapping.Region.ClaimType??"";
      // The stored value is matched against r, including the "All Regions" entry. If nothing
      // matches, the combo stays empty and saving keeps the stored value.
      Regions_ComboBox.SelectedItem=r.Where(ri => PdbSettings.GuidsAreEqual(ri.GUID,UserClaimMapping.Region.ClaimValue)).SingleOrDefault();

      RetrievalType_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.DatabaseRetrieval.MapType).SingleOrDefault();
      RetrievalClaim_TextBox.Text=UserClaimMapping.DatabaseRetrieval.ClaimType??"";
      // An empty stored value means all regions, so every list entry is selected. OK_Button_Click
      // writes an empty string back whenever all entries are selected, so load and save agree.
      if(String.IsNullOrEmpty(UserClaimMapping.DatabaseRetrieval.ClaimValue)) RetrievalRegions_ListBox.SelectAll();
      else {
        // Stored GUIDs are compared with PdbSettings.GuidComparer. Any stored GUID with no
        // matching region is skipped. Example: regions R1, R2 and R3 with a stored value listing
        // R1 and R3 selects those two.
        var a=PdbDataContext.ParseSelectedRegionString(UserClaimMapping.DatabaseRetrieval.ClaimValue);
        foreach(var rs in Regions) {
          if(a.Contains(rs.GUID,PdbSettings.GuidComparer)) {
            RetrievalRegions_ListBox.SelectedItems.Add(rs);
          }
        }
      }

      FullName_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.FullName.MapType).SingleOrDefault();
      // One text box holds ClaimValue for DefaultValue and ClaimType for the claim-based types;
      // the other field is not shown. Example: FullName mapped as SetClaim shows its ClaimType.
      FullName_TextBox.Text=((UserClaimMapping.FullName.MapType==PdbUserClaimMapping.ValueType.DefaultValue) ?UserClaimMapping.FullName.ClaimValue :UserClaimMapping.FullName.ClaimType) ?? "";
      Description_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.Description.MapType).SingleOrDefault();
      Description_TextBox.Text=((UserClaimMapping.Description.MapType==PdbUserClaimMapping.ValueType.DefaultValue) ?UserClaimMapping.Description.ClaimValue :UserClaimMapping.Description.ClaimType) ?? "";
      Phone_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.PhoneNumber.MapType).SingleOrDefault();
      Phone_TextBox.Text=((UserClaimMapping.PhoneNumber.MapType==PdbUserClaimMapping.ValueType.DefaultValue) ?UserClaimMapping.PhoneNumber.ClaimValue :UserClaimMapping.PhoneNumber.ClaimType) ?? "";
      Email_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.Email.MapType).SingleOrDefault();
      Email_TextBox.Text=((UserClaimMapping.Email.MapType==PdbUserClaimMapping.ValueType.DefaultValue) ?UserClaimMapping.Email.ClaimValue :UserClaimMapping.Email.ClaimType) ?? "";
      Custom1_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.Custom1.MapType).SingleOrDefault();
      Custom1_TextBox.Text=((UserClaimMapping.Custom1.MapType==PdbUserClaimMapping.ValueType.DefaultValue) ?UserClaimMapping.Custom1.ClaimValue :UserClaimMapping.Custom1.ClaimType) ?? "";
      Custom2_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.Custom2.MapType).SingleOrDefault();
      Custom2_TextBox.Text=((UserClaimMapping.Custom2.MapType==PdbUserClaimMapping.ValueType.DefaultValue) ?UserClaimMapping.Custom2.ClaimValue :UserClaimMapping.Custom2.ClaimType) ?? "";
      Custom3_ComboBox.SelectedItem=m_ValueTypeDescription.Where(t => t.MapType==UserClaimMapping.Custom3.MapType).SingleOrDefault();
      Custom3_TextBox.Text=((UserClaimMapping.Custom3.MapType==PdbUserClaimMapping.ValueType.DefaultValue) ?UserClaimMapping.Custom3.ClaimValue :UserClaimMapping.Custom3.ClaimType) ?? "";

      // The feature flags below use the same three-control pattern as the privilege conditions.
      OnlyOwnJobs_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.OnlyOwnJobs.MapType).SingleOrDefault();
      OnlyOwnJobsClaim_TextBox.Text=UserClaimMapping.OnlyOwnJobs.ClaimType??"";
      OnlyOwnJobsValue_TextBox.Text=UserClaimMapping.OnlyOwnJobs.ClaimValue??"";

      HideAssetTree_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.HideAssetTree.MapType).SingleOrDefault();
      HideAssetTreeClaim_TextBox.Text=UserClaimMapping.HideAssetTree.ClaimType??"";
      HideAssetTreeValue_TextBox.Text=UserClaimMapping.HideAssetTree.ClaimValue??"";

      HideAddressBook_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.HideAddressBook.MapType).SingleOrDefault();
      HideAddressBookClaim_TextBox.Text=UserClaimMapping.HideAddressBook.ClaimType??"";
      HideAddressBookValue_TextBox.Text=UserClaimMapping.HideAddressBook.ClaimValue??"";

      RestrictJobProperties_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.RestrictJobProperties.MapType).SingleOrDefault();
      RestrictJobPropertiesClaim_TextBox.Text=UserClaimMapping.RestrictJobProperties.ClaimType??"";
      RestrictJobPropertiesValue_TextBox.Text=UserClaimMapping.RestrictJobProperties.ClaimValue??"";

      RestrictToRegion_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.RestrictToRegion.MapType).SingleOrDefault();
      RestrictToRegionClaim_TextBox.Text=UserClaimMapping.RestrictToRegion.ClaimType??"";
      RestrictToRegionValue_TextBox.Text=UserClaimMapping.RestrictToRegion.ClaimValue??"";

      ViewerAccount_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.ViewerAccount.MapType).SingleOrDefault();
      ViewerAccountClaim_TextBox.Text=UserClaimMapping.ViewerAccount.ClaimType??"";
      ViewerAccountValue_TextBox.Text=UserClaimMapping.ViewerAccount.ClaimValue??"";

      EnableCompliance_ComboBox.SelectedItem=m_ConditionTypeDescription.Where(t => t.MapType==UserClaimMapping.EnableCompliance.MapType).SingleOrDefault();
      EnableComplianceClaim_TextBox.Text=UserClaimMapping.EnableCompliance.ClaimType??"";
      EnableComplianceValue_TextBox.Text=UserClaimMapping.EnableCompliance.ClaimValue??"";
    }

    /// <summary>
    /// Copies every control back into UserClaimMapping in place, in the order Window_Loaded reads
    /// them. Any exception stops the copy at that point and is logged and shown. DialogResult stays
    /// unset, so the window stays open, and fields assigned before the exception keep their new
    /// values.
    /// </summary>
    private void OK_Button_Click(object sender,RoutedEventArgs e) {
      try {
        // `as` gives null when the combo has no selection. Reading MapType then throws
        // NullReferenceException, which the catch turns into a message.
        UserClaimMapping.UserName.MapType=(UsernameType_ComboBox.SelectedItem as UserNameTypeDescription).MapType;
        UserClaimMapping.UserName.ClaimType=UsernameClaim_TextBox.Text;

        // Claim type and value are saved for every condition type, even when the selected type
        // hides them. Text typed earlier therefore survives switching to DefaultOff and back.
        UserClaimMapping.PrivilegeLevel.AdministratorCondition.MapType=(AdministratorCondition_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.PrivilegeLevel.AdministratorCondition.ClaimType=AdministratorConditionClaim_TextBox.Text;
        UserClaimMapping.PrivilegeLevel.AdministratorCondition.ClaimValue=AdministratorConditionValue_TextBox.Text;

        UserClaimMapping.PrivilegeLevel.FormsDesignerCondition.MapType=(FormsDesignerCondition_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.PrivilegeLevel.FormsDesignerCondition.ClaimType=FormsDesignerConditionClaim_TextBox.Text;
        UserClaimMapping.PrivilegeLevel.FormsDesignerCondition.ClaimValue=FormsDesignerConditionValue_TextBox.Text;

        UserClaimMapping.PrivilegeLevel.ManagerCondition.MapType=(ManagerCondition_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.PrivilegeLevel.ManagerCondition.ClaimType=ManagerConditionClaim_TextBox.Text;
        UserClaimMapping.PrivilegeLevel.ManagerCondition.ClaimValue=ManagerConditionValue_TextBox.Text;

        UserClaimMapping.PrivilegeLevel.PowerUserCondition.MapType=(PowerUserCondition_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.PrivilegeLevel.PowerUserCondition.ClaimType=PowerUserConditionClaim_TextBox.Text;
        UserClaimMapping.PrivilegeLevel.PowerUserCondition.ClaimValue=PowerUserConditionValue_TextBox.Text;

        UserClaimMapping.PrivilegeLevel.UserCondition.MapType=(UserCondition_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.PrivilegeLevel.UserCondition.ClaimType=UserConditionClaim_TextBox.Text;
        UserClaimMapping.PrivilegeLevel.UserCondition.ClaimValue=UserConditionValue_TextBox.Text;

        UserClaimMapping.PrivilegeLevel.TechnicianCondition.MapType=(TechnicianCondition_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.PrivilegeLevel.TechnicianCondition.ClaimType=TechnicianConditionClaim_TextBox.Text;
        UserClaimMapping.PrivilegeLevel.TechnicianCondition.ClaimValue=TechnicianConditionValue_TextBox.Text;

        UserClaimMapping.Region.MapType=(RegionType_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        UserClaimMapping.Region.ClaimType=RegionClaim_TextBox.Text;
        // The region combo's selection is saved whatever the map type is, even though the combo is
        // only visible for DefaultValue. With none selected, the stored value stays.
        UserClaimMapping.Region.ClaimValue=(Regions_ComboBox.SelectedItem as PdbDataContext.RegionInfo)?.GUID ?? UserClaimMapping.Region.ClaimValue;

        // The retrieval claim type is saved whatever the map type is.
        UserClaimMapping.DatabaseRetrieval.MapType=(RetrievalType_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        UserClaimMapping.DatabaseRetrieval.ClaimType=RetrievalClaim_TextBox.Text;
        // An empty ClaimValue is saved when the retrieval type is claim-based or when every region
        // is selected. Example: 3 regions all selected gives ""; 2 of 3 selected gives the string
        // built from those 2 GUIDs. With no regions at all, 0 equals 0, so the empty string is
        // saved.
        if(UserClaimMapping.DatabaseRetrieval.MapType!=PdbUserClaimMapping.ValueType.DefaultValue
          ||RetrievalRegions_ListBox.SelectedItems.Count==RetrievalRegions_ListBox.Items.Count) {
          UserClaimMapping.DatabaseRetrieval.ClaimValue="";
        }
        else {
          // With DefaultValue, a list that has entries but no selection is rejected. The exception
          // goes to the catch below, and the fields already assigned above stay changed.
          if(RetrievalRegions_ListBox.SelectedItems.Count==0) throw new Exception("No regions are selected for retrieval!");
          var rl=new List<string>(RetrievalRegions_ListBox.SelectedItems.Count);
          // The list items are the RegionInfo objects from Regions, so the cast holds.
          foreach(var o in RetrievalRegions_ListBox.SelectedItems) rl.Add(((PdbDataContext.RegionInfo)o).GUID);
          UserClaimMapping.DatabaseRetrieval.ClaimValue=PdbDataContext.MakeSelectedRegionString(rl);
        }

        // For these seven values only the field that matches the map type is written; the other
        // keeps its previous value. Example: switching Email from DefaultValue to SetClaim stores
        // the text as ClaimType and leaves the old default in ClaimValue.
        UserClaimMapping.FullName.MapType=(FullName_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        if(UserClaimMapping.FullName.MapType==PdbUserClaimMapping.ValueType.DefaultValue) UserClaimMapping.FullName.ClaimValue=FullName_TextBox.Text;
        else UserClaimMapping.FullName.ClaimType=FullName_TextBox.Text;

        UserClaimMapping.Description.MapType=(Description_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        if(UserClaimMapping.Description.MapType==PdbUserClaimMapping.ValueType.DefaultValue) UserClaimMapping.Description.ClaimValue=Description_TextBox.Text;
        else UserClaimMapping.Description.ClaimType=Description_TextBox.Text;

        UserClaimMapping.PhoneNumber.MapType=(Phone_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        if(UserClaimMapping.PhoneNumber.MapType==PdbUserClaimMapping.ValueType.DefaultValue) UserClaimMapping.PhoneNumber.ClaimValue=Phone_TextBox.Text;
        else UserClaimMapping.PhoneNumber.ClaimType=Phone_TextBox.Text;

        UserClaimMapping.Email.MapType=(Email_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        if(UserClaimMapping.Email.MapType==PdbUserClaimMapping.ValueType.DefaultValue) UserClaimMapping.Email.ClaimValue=Email_TextBox.Text;
        else UserClaimMapping.Email.ClaimType=Email_TextBox.Text;

        UserClaimMapping.Custom1.MapType=(Custom1_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        if(UserClaimMapping.Custom1.MapType==PdbUserClaimMapping.ValueType.DefaultValue) UserClaimMapping.Custom1.ClaimValue=Custom1_TextBox.Text;
        else UserClaimMapping.Custom1.ClaimType=Custom1_TextBox.Text;

        UserClaimMapping.Custom2.MapType=(Custom2_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        if(UserClaimMapping.Custom2.MapType==PdbUserClaimMapping.ValueType.DefaultValue) UserClaimMapping.Custom2.ClaimValue=Custom2_TextBox.Text;
        else UserClaimMapping.Custom2.ClaimType=Custom2_TextBox.Text;

        UserClaimMapping.Custom3.MapType=(Custom3_ComboBox.SelectedItem as ValueTypeDescription).MapType;
        if(UserClaimMapping.Custom3.MapType==PdbUserClaimMapping.ValueType.DefaultValue) UserClaimMapping.Custom3.ClaimValue=Custom3_TextBox.Text;
        else UserClaimMapping.Custom3.ClaimType=Custom3_TextBox.Text;

        // Same pattern as the privilege conditions: type, claim and value are saved together
        // whatever the type is.
        UserClaimMapping.OnlyOwnJobs.MapType=(OnlyOwnJobs_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.OnlyOwnJobs.ClaimType=OnlyOwnJobsClaim_TextBox.Text;
        UserClaimMapping.OnlyOwnJobs.ClaimValue=OnlyOwnJobsValue_TextBox.Text;

        UserClaimMapping.HideAssetTree.MapType=(HideAssetTree_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.HideAssetTree.ClaimType=HideAssetTreeClaim_TextBox.Text;
        UserClaimMapping.HideAssetTree.ClaimValue=HideAssetTreeValue_TextBox.Text;

        UserClaimMapping.HideAddressBook.MapType=(HideAddressBook_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.HideAddressBook.ClaimType=HideAddressBookClaim_TextBox.Text;
        UserClaimMapping.HideAddressBook.ClaimValue=HideAddressBookValue_TextBox.Text;

        UserClaimMapping.RestrictJobProperties.MapType=(RestrictJobProperties_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.RestrictJobProperties.ClaimType=RestrictJobPropertiesClaim_TextBox.Text;
        UserClaimMapping.RestrictJobProperties.ClaimValue=RestrictJobPropertiesValue_TextBox.Text;

        UserClaimMapping.RestrictToRegion.MapType=(RestrictToRegion_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.RestrictToRegion.ClaimType=RestrictToRegionClaim_TextBox.Text;
        UserClaimMapping.RestrictToRegion.ClaimValue=RestrictToRegionValue_TextBox.Text;

        UserClaimMapping.ViewerAccount.MapType=(ViewerAccount_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.ViewerAccount.ClaimType=ViewerAccountClaim_TextBox.Text;
        UserClaimMapping.ViewerAccount.ClaimValue=ViewerAccountValue_TextBox.Text;

        UserClaimMapping.EnableCompliance.MapType=(EnableCompliance_ComboBox.SelectedItem as ConditionTypeDescription).MapType;
        UserClaimMapping.EnableCompliance.ClaimType=EnableComplianceClaim_TextBox.Text;
        UserClaimMapping.EnableCompliance.ClaimValue=EnableComplianceValue_TextBox.Text;

        // Reached only if nothing above threw. Setting DialogResult closes the window when it was
        // opened with ShowDialog.
        this.DialogResult=true;
      }
      catch(Exception ex) {
        // Hands the exception and this type's logger to DebugHelp.StdException, then shows the
        // exception message to the user.
        DebugHelp.StdException(log,ex);
        MessageBox.Show(ex.Message);
      }
    }
  }
}
