using System.Windows;

namespace DorviTra;

/// <summary>
/// The guided new-assessment setup: Step 1 client, Step 2 facility, Step 3 project. Each step uses
/// the tab's own editor; the bar above the tabs moves on with Next and ends the setup.
/// </summary>
public partial class MainWindow
{
    private int newAssessmentStep;

    private void NewAssessment_Click(object s, RoutedEventArgs e)
    {
        newAssessmentFlowActive = true;
        newAssessmentClientId = newAssessmentFacilityId = newAssessmentEngagementId = null;
        NewClient_Click(s, e);
        ShowNewAssessmentStep(1);
    }

    private void NewAssessmentNext_Click(object s, RoutedEventArgs e)
    {
        if (newAssessmentStep == 1 && !newAssessmentClientId.HasValue)
        {
            MessageBox.Show("Select a client, or enter and save a new one, before choosing Next.", "New Assessment Setup");
            return;
        }

        if (newAssessmentStep == 2 && !facilities.Any(f => f.Id == newAssessmentFacilityId && f.ClientId == newAssessmentClientId))
        {
            MessageBox.Show("Select a facility of the client chosen in Step 1, or enter and save a new one, before choosing Next.", "New Assessment Setup");
            return;
        }

        if (newAssessmentStep == 3)
        {
            if (!TrySaveNewAssessmentProject(out var project) || project is null) return;
            EndNewAssessment();
            activeAssessmentContextId = project.Id;
            Msg($"Assessment project \"{project.Title}\" saved and set as the active assessment.");
            return;
        }

        if (newAssessmentStep == 1)
        {
            NewFacility_Click(s, e);
            ShowNewAssessmentStep(2);
        }
        else
        {
            NewEng_Click(s, e);
            ShowNewAssessmentStep(3);
        }
    }

    private void CancelNewAssessment_Click(object s, RoutedEventArgs e)
    {
        EndNewAssessment();
        Msg("New assessment setup cancelled.");
    }

    private void ShowNewAssessmentStep(int step)
    {
        newAssessmentStep = step;
        NewAssessmentBar.Visibility = Visibility.Visible;
        MainTabs.SelectedItem = step switch { 1 => ClientsTab, 2 => FacilitiesTab, _ => ProjectsTab };
        NewAssessmentNext.Content = step == 3 ? "Save Project" : "Next";
        NewAssessmentStep.Text = step switch
        {
            1 => "New assessment, Step 1 of 3: select the client, or enter and save a new one, then choose Next.",
            2 => "Step 2 of 3: select the client's facility, or enter and save a new one, then choose Next.",
            _ => "Step 3 of 3: name the assessment project, check its guided-assessment categories, then choose Save Project."
        };
    }

    private void EndNewAssessment()
    {
        newAssessmentFlowActive = false;
        newAssessmentStep = 0;
        NewAssessmentBar.Visibility = Visibility.Collapsed;
    }
}
