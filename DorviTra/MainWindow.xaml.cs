/*
 * Drives the main window's client, facility and assessment-project (engagement) editors. All three
 * follow one pattern: a New handler sets the id field to 0 and clears the form, and grid selection
 * copies a record into the form. Save builds a record from trimmed form text, stores it through
 * DatabaseService, reloads with LoadAll and reselects the saved row by id. While
 * newAssessmentFlowActive is set, the handlers also keep the chosen client, facility and project
 * ids in newAssessmentClientId, newAssessmentFacilityId and newAssessmentEngagementId, so later
 * steps prefill from and are checked against earlier ones. Guided-assessment categories are check
 * boxes built from FacilityCatalog.ScopeModules in two panels, and the engagementEditorLoading
 * flag stops facility-driven scope changes while the engagement form is filled from code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FieldFindings.Licensing;
using DorviTra.Models;
using DorviTra.Services;

namespace DorviTra;

public partial class MainWindow : Window
{
    private void NewClient_Click(object s, RoutedEventArgs e)
    {
        // An id of 0 marks an unsaved client; SaveClient_Click passes it to
        // DatabaseService.SaveClient and reads the id back afterwards.
        clientId = 0;
        ClientsGrid.SelectedItem = null;
        // Starting a new client during the setup flow forgets the remembered client, so later
        // steps no longer prefill the old one.
        if (newAssessmentFlowActive)
            newAssessmentClientId = null;

        ClientOrg.Text = ClientContact.Text = ClientEmail.Text = ClientPhone.Text = ClientAddress.Text = ClientNotes.Text = "";
    }

    private void ClientsGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // A cleared selection or a non-Client item leaves the form and clientId as they are, so
        // deselecting the grid does not empty the editor.
        if (ClientsGrid.SelectedItem is not Client c)
            return;

        clientId = c.Id;

        ClientOrg.Text = c.Organization;
        ClientContact.Text = c.ContactName;
        ClientEmail.Text = c.Email;
        ClientPhone.Text = c.Phone;
        ClientAddress.Text = c.Address;
        ClientNotes.Text = c.Notes;

        if (newAssessmentFlowActive)
        {
            newAssessmentClientId = c.Id;
        }
    }

    private void SaveClient_Click(object s, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ClientOrg.Text))
        {
            MessageBox.Show("Organization is required.");
            return;
        }

        var record = new Client
        {
            Id = clientId,
            Organization = ClientOrg.Text.Trim(),
            ContactName = ClientContact.Text.Trim(),
            Email = ClientEmail.Text.Trim(),
            Phone = ClientPhone.Text.Trim(),
            Address = ClientAddress.Text.Trim(),
            Notes = ClientNotes.Text.Trim()
        };

        DatabaseService.SaveClient(record);
        // clientId and the flow id take the record's id as it stands after SaveClient, and the
        // same id reselects the row once LoadAll has refreshed clients.
        clientId = record.Id;
        if (newAssessmentFlowActive)
        {
            newAssessmentClientId = record.Id;
        }
        LoadAll();
        // If the selection changes, this raises ClientsGrid_SelectionChanged, which refills the
        // form from the reloaded record.
        ClientsGrid.SelectedItem = clients.FirstOrDefault(x => x.Id == record.Id);
        Msg(newAssessmentFlowActive ? "Client saved. Choose Next to select or create the facility." : "Client saved.");
    }

    private void DeleteClient_Click(object s, RoutedEventArgs e)
    {
        // Because of && short-circuiting, an unsaved client (id 0) is never deleted and no
        // confirmation is shown.
        if (clientId > 0 &&
            MessageBox.Show(
                "Delete this client and all related records?",
                "Confirm",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            DatabaseService.DeleteClient(clientId);
            // The form is reset before LoadAll so clientId no longer refers to the deleted row.
            NewClient_Click(s, e);
            LoadAll();
        }
    }

    private void BuildFacilityScopeControls()
    {
        // Clearing first means a repeated call rebuilds the boxes rather than adding a second set.
        FacilityScopePanel.Children.Clear();

        foreach (var module in FacilityCatalog.ScopeModules)
        {
            // Tag carries the module name that SelectedScope and SetScope match on.
            FacilityScopePanel.Children.Add(new CheckBox
            {
                Content = module,
                Margin = new Thickness(4),
                Tag = module
            });
        }
    }

    private IEnumerable<CheckBox> ScopeBoxes() => FacilityScopePanel.Children.OfType<CheckBox>();

    /// <summary>
    /// A null Tag becomes an empty string; for example, two checked boxes pass their two Tag names
    /// to SerializeScope.
    /// </summary>
    private string SelectedScope() => FacilityCatalog.SerializeScope(
        ScopeBoxes()
            .Where(x => x.IsChecked == true)
            .Select(x => x.Tag?.ToString() ?? ""));

    private void SetScope(string? scope)
    {
        // Matching ignores letter case, and names with no matching box have no effect because only
        // existing boxes are set.
        var selected = FacilityCatalog.ParseScopeModules(scope).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var box in ScopeBoxes())
        {
            box.IsChecked = selected.Contains(box.Tag?.ToString() ?? "");
        }
    }

    private void BuildEngagementScopeControls()
    {
        EngAssessmentScopePanel.Children.Clear();
        foreach (var module in FacilityCatalog.ScopeModules)
        {
            var box = new CheckBox { Content = module, Margin = new Thickness(4), Tag = module };
            // Both events refresh the count shown in the summary; the facility panel boxes get no
            // such handlers.
            box.Checked += EngagementScope_Changed;
            box.Unchecked += EngagementScope_Changed;
            EngAssessmentScopePanel.Children.Add(box);
        }
    }

    private IEnumerable<CheckBox> EngagementScopeBoxes() => EngAssessmentScopePanel.Children.OfType<CheckBox>();

    private string SelectedEngagementAssessmentScope() => FacilityCatalog.SerializeScope(
        EngagementScopeBoxes().Where(x => x.IsChecked == true).Select(x => x.Tag?.ToString() ?? "").ToList());

    private void SetEngagementAssessmentScope(string? assessmentScope, string? legacyScope = null)
    {
        // legacyScope is the engagement's free-text Scope, passed only when a saved engagement is
        // loaded.
        var selected = FacilityCatalog.ResolveProjectScopeModules(assessmentScope, legacyScope).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var box in EngagementScopeBoxes())
            box.IsChecked = selected.Contains(box.Tag?.ToString() ?? "");
        // Setting IsChecked to its current value raises no Checked or Unchecked event, so this
        // call keeps the summary current even when no box changed.
        UpdateEngagementScopeSummary();
    }

    private void UpdateEngagementScopeSummary()
    {
        // This can run from check-box events, so it returns while the summary text block does not
        // exist yet.
        if (EngAssessmentScopeSummary is null) return;
        int selected = EngagementScopeBoxes().Count(x => x.IsChecked == true);
        // With every box checked the fixed text is shown; with 5 checked, for example, the text
        // reads "5 of " followed by ScopeModules.Length.
        EngAssessmentScopeSummary.Text = selected == FacilityCatalog.ScopeModules.Length
            ? "All 17 guided-assessment categories are included."
            : selected + " of " + FacilityCatalog.ScopeModules.Length + " guided-assessment categories are included.";
    }

    private void EngagementScope_Changed(object s, RoutedEventArgs e) => UpdateEngagementScopeSummary();

    private void CopyFacilityScope_Click(object s, RoutedEventArgs e)
    {
        if (EngFacility.SelectedItem is not Facility facility)
        {
            MessageBox.Show("Select a facility first.", "Assessment Scope");
            return;
        }
        // This replaces the checks rather than merging them: categories missing from the
        // facility's scope are unchecked.
        SetEngagementAssessmentScope(facility.AssessmentScope);
        Msg("Guided-assessment categories copied from the selected facility.");
    }

    private void SelectAllEngagementScope_Click(object s, RoutedEventArgs e) => SetEngagementAssessmentScope(FacilityCatalog.FullScope());

    private void NewFacility_Click(object s, RoutedEventArgs e)
    {
        // Id 0 marks an unsaved facility, as with clients.
        facilityId = 0;
        FacilitiesGrid.SelectedItem = null;
        if (newAssessmentFlowActive)
            newAssessmentFacilityId = null;

        FacilityClient.SelectedItem = null;
        FacilityName.Text = FacilityAddress.Text = FacilitySquareFeet.Text = FacilityEmployees.Text = FacilityCriticalAssets.Text = FacilitySystems.Text = FacilityNotes.Text = "";
        // Changing the index can raise FacilityType_SelectionChanged, which, with facilityId
        // already 0, applies the suggested scope; SetScope("") below then runs after it.
        FacilityType.SelectedIndex = 0;
        FacilityPublicAccess.IsChecked = Facility24Hours.IsChecked = false;
        SetScope("");

        // During the setup flow a new facility is tied to the client chosen in Step 1.
        if (newAssessmentFlowActive && newAssessmentClientId.HasValue)
        {
            FacilityClient.SelectedItem = clients.FirstOrDefault(x => x.Id == newAssessmentClientId.Value);
        }
    }

    private void FacilitiesGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (FacilitiesGrid.SelectedItem is not Facility f)
            return;

        // facilityId is set before FacilityType below, so FacilityType_SelectionChanged does not
        // put suggestions over the loaded scope.
        facilityId = f.Id;

        FacilityClient.SelectedItem =
            clients.FirstOrDefault(c => c.Id == f.ClientId);

        FacilityName.Text = f.Name;
        FacilityType.SelectedItem = f.FacilityType;
        FacilityAddress.Text = f.Address;
        FacilitySquareFeet.Text = f.SquareFootage.ToString();
        FacilityEmployees.Text = f.EmployeeCount.ToString();
        FacilityPublicAccess.IsChecked = f.PublicAccess;
        Facility24Hours.IsChecked = f.Operates24Hours;
        FacilityCriticalAssets.Text = f.CriticalAssets;
        FacilitySystems.Text = f.ExistingSystems;
        SetScope(f.AssessmentScope);
        FacilityNotes.Text = f.Notes;

        if (newAssessmentFlowActive)
        {
            newAssessmentFacilityId = f.Id;
        }
    }

    private void FacilityType_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Suggestions are applied automatically only to unsaved facilities, so retyping a saved
        // facility keeps its stored categories.
        if (facilityId == 0 &&
            FacilityType.SelectedItem is string type)
        {
            // The suggested modules are joined with ", " into one string, which SetScope then
            // parses back into names.
            SetScope(string.Join(", ", FacilityCatalog.SuggestedScope(type)));
        }
    }

    private void SuggestedScope_Click(object s, RoutedEventArgs e)
    {
        // Unlike the automatic path above, the button applies suggestions to saved facilities too.
        if (FacilityType.SelectedItem is string type)
        {
            SetScope(string.Join(", ", FacilityCatalog.SuggestedScope(type)));
        }
    }

    private void SaveFacility_Click(object s, RoutedEventArgs e)
    {
        if (FacilityClient.SelectedItem is not Client c || string.IsNullOrWhiteSpace(FacilityName.Text))
        {
            MessageBox.Show("Select a client and enter a facility name.");
            return;
        }

        // During the setup flow the facility must belong to the client remembered from Step 1.
        if (newAssessmentFlowActive && newAssessmentClientId.HasValue && c.Id != newAssessmentClientId.Value)
        {
            MessageBox.Show("Choose the client selected in Step 1 of the new assessment setup.", "New Assessment Setup");
            return;
        }

        // A blank or non-numeric entry fails to parse and leaves 0, and Math.Max below turns
        // negatives into 0, so "abc" and "-5" are both stored as 0.
        _ = int.TryParse(FacilitySquareFeet.Text, out var square);
        _ = int.TryParse(FacilityEmployees.Text, out var employees);

        var record = new Facility
        {
            Id = facilityId,
            ClientId = c.Id,
            Name = FacilityName.Text.Trim(),
            FacilityType = FacilityType.Text,
            Address = FacilityAddress.Text.Trim(),
            SquareFootage = Math.Max(0, square),
            EmployeeCount = Math.Max(0, employees),
            PublicAccess = FacilityPublicAccess.IsChecked == true,
            Operates24Hours = Facility24Hours.IsChecked == true,
            CriticalAssets = FacilityCriticalAssets.Text.Trim(),
            ExistingSystems = FacilitySystems.Text.Trim(),
            AssessmentScope = SelectedScope(),
            Notes = FacilityNotes.Text.Trim()
        };

        DatabaseService.SaveFacility(record);
        facilityId = record.Id;
        if (newAssessmentFlowActive)
        {
            newAssessmentFacilityId = record.Id;
        }
        LoadAll();
        FacilitiesGrid.SelectedItem = facilities.FirstOrDefault(x => x.Id == record.Id);
        Msg(newAssessmentFlowActive ? "Facility saved. Choose Next to create the assessment project." : "Facility saved.");
    }

    private void DeleteFacility_Click(object s, RoutedEventArgs e)
    {
        // The message states that related engagements are kept but lose their facility link.
        if (facilityId > 0 &&
            MessageBox.Show(
                "Delete this facility? Existing engagements will remain but lose the facility link.",
                "Confirm",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            DatabaseService.DeleteFacility(facilityId);
            NewFacility_Click(s, e);
            LoadAll();
        }
    }

    private void NewEng_Click(object s, RoutedEventArgs e)
    {
        // The flag makes EngFacility_SelectionChanged ignore the selection changes made here, and
        // finally clears it even if a step throws.
        engagementEditorLoading = true;
        try
        {
        engagementId = 0;
        EngagementsGrid.SelectedItem = null;
        if (newAssessmentFlowActive)
            newAssessmentEngagementId = null;

        EngClient.SelectedItem = null;
        EngFacility.SelectedItem = null;
        EngTitle.Text = EngScope.Text = EngNotes.Text = "";
        EngType.SelectedIndex = 0;
        EngStatus.SelectedIndex = 0;
        EngStart.SelectedDate = DateTime.Today;
        EngDue.SelectedDate = null;
        // A new project starts with every category checked; the setup flow below replaces this
        // with the facility's scope.
        SetEngagementAssessmentScope(FacilityCatalog.FullScope());

        if (newAssessmentFlowActive && newAssessmentClientId.HasValue)
        {
            // Selecting the client raises EngClient_SelectionChanged, which fills EngFacility with
            // that client's facilities before one is selected.
            EngClient.SelectedItem = clients.FirstOrDefault(x => x.Id == newAssessmentClientId.Value);
            if (newAssessmentFacilityId.HasValue)
            {
                var newAssessmentFacility = facilities.FirstOrDefault(x => x.Id == newAssessmentFacilityId.Value);
                EngFacility.SelectedItem = newAssessmentFacility;
                if (newAssessmentFacility is not null)
                {
                    // Both the free-text scope and the category checks are taken from the facility
                    // chosen in Step 2.
                    EngScope.Text = newAssessmentFacility.AssessmentScope;
                    SetEngagementAssessmentScope(newAssessmentFacility.AssessmentScope);
                }
            }
        }
        }
        finally
        {
            engagementEditorLoading = false;
        }
    }

    private void EngagementsGrid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (EngagementsGrid.SelectedItem is not Engagement selected)
            return;

        engagementEditorLoading = true;
        try
        {
            engagementId = selected.Id;
            // Selecting a project in the grid also makes it the active assessment context.
            activeAssessmentContextId = selected.Id;

            EngClient.SelectedValue = selected.ClientId;
            EngClient.SelectedItem = clients.FirstOrDefault(c => c.Id == selected.ClientId);
            // The facility list is filled here directly because EngClient_SelectionChanged does
            // not fire when the same client is selected again.
            EngFacility.ItemsSource = facilities.Where(f => f.ClientId == selected.ClientId).ToList();
            EngFacility.SelectedItem = facilities.FirstOrDefault(f => f.Id == selected.FacilityId);
            EngTitle.Text = selected.Title;
            EngType.SelectedItem = selected.ServiceType;
            EngStatus.SelectedItem = selected.Status;
            EngStart.SelectedDate = selected.StartDate;
            EngDue.SelectedDate = selected.DueDate;
            EngScope.Text = selected.Scope;
            EngNotes.Text = selected.Notes;
            // The free-text Scope is passed as a fallback source of categories for the stored
            // project.
            SetEngagementAssessmentScope(selected.AssessmentScope, selected.Scope);
        }
        finally
        {
            engagementEditorLoading = false;
        }
    }

    private void EngClient_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (EngClient.SelectedItem is Client c)
        {
            EngFacility.ItemsSource =
                facilities.Where(f => f.ClientId == c.Id).ToList();
        }
        else
        {
            // With no client selected, the facility list is emptied rather than showing all
            // facilities.
            EngFacility.ItemsSource = null;
        }
    }

    private void EngFacility_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only user-driven facility changes copy the facility's categories; while the form is
        // loading, the engagement's saved scope is used.
        if (engagementEditorLoading || EngFacility.SelectedItem is not Facility selectedFacility) return;
        SetEngagementAssessmentScope(selectedFacility.AssessmentScope);
        // The free-text scope is prefilled only for unsaved projects with an empty field, so typed
        // text is never overwritten.
        if (engagementId == 0 && string.IsNullOrWhiteSpace(EngScope.Text))
            EngScope.Text = selectedFacility.AssessmentScope;
    }

    private bool TrySaveNewAssessmentProject(out Engagement? savedProject)
    {
        savedProject = null;

        // Remembered flow ids take precedence over the combo boxes, and a lookup by id returns
        // null if the record is gone after a reload.
        var selectedClient = newAssessmentClientId.HasValue
            ? clients.FirstOrDefault(x => x.Id == newAssessmentClientId.Value)
            : EngClient.SelectedItem as Client;
        var selectedFacility = newAssessmentFacilityId.HasValue
            ? facilities.FirstOrDefault(x => x.Id == newAssessmentFacilityId.Value)
            : EngFacility.SelectedItem as Facility;

        if (selectedClient is null)
        {
            MessageBox.Show(
                "The client selection was lost. Return to Step 1 and select the client again.",
                "New Assessment Setup");
            return false;
        }

        // The facility must belong to the selected client, which guards against a mismatched pair
        // in stale flow ids.
        if (selectedFacility is null || selectedFacility.ClientId != selectedClient.Id)
        {
            MessageBox.Show(
                "The facility selection was lost or does not belong to the selected client. Return to Step 2 and select the facility again.",
                "New Assessment Setup");
            return false;
        }

        if (string.IsNullOrWhiteSpace(EngTitle.Text))
        {
            MessageBox.Show(
                "Enter an Assessment Project Name before beginning the assessment.",
                "New Assessment Setup");
            EngTitle.Focus();
            return false;
        }


        var assessmentScope = SelectedEngagementAssessmentScope();
        // An empty serialized scope means no category box is checked.
        if (string.IsNullOrWhiteSpace(assessmentScope))
        {
            MessageBox.Show("Select at least one Guided assessment category before beginning the assessment.", "New Assessment Setup");
            return false;
        }

        // The combos are re-synced to the checked client and facility, and the facility list is
        // set before the facility is selected.
        EngClient.SelectedItem = selectedClient;
        EngFacility.ItemsSource = facilities.Where(f => f.ClientId == selectedClient.Id).ToList();
        EngFacility.SelectedItem = selectedFacility;

        var record = new Engagement
        {
            Id = newAssessmentEngagementId ?? 0,
            ClientId = selectedClient.Id,
            FacilityId = selectedFacility.Id,
            Title = EngTitle.Text.Trim(),
            ServiceType = EngType.Text,
            Status = EngStatus.Text,
            StartDate = EngStart.SelectedDate ?? DateTime.Today,
            DueDate = EngDue.SelectedDate,
            Scope = EngScope.Text.Trim(),
            AssessmentScope = assessmentScope,
            Notes = EngNotes.Text.Trim()
        };

        DatabaseService.SaveEngagement(record);
        engagementId = record.Id;
        newAssessmentClientId = selectedClient.Id;
        newAssessmentFacilityId = selectedFacility.Id;
        newAssessmentEngagementId = record.Id;
        LoadAll();
        // The project is looked up again in the reloaded list so the caller gets the stored
        // object, not the local record.
        savedProject = engagements.FirstOrDefault(x => x.Id == record.Id);
        if (savedProject is null)
        {
            MessageBox.Show(
                "The project was saved, but it could not be reloaded. Close and reopen the application, then select Continue Assessment.",
                "New Assessment Setup");
            return false;
        }

        // Selecting the project raises EngagementsGrid_SelectionChanged, which refills the form
        // and sets activeAssessmentContextId.
        EngagementsGrid.SelectedItem = savedProject;
        Msg("Assessment project saved. Choose Begin Assessment to open the assessment workspace.");
        // True is returned only when the project was saved and found after reloading, so
        // savedProject is non-null then.
        return true;
    }
}
