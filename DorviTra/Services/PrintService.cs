/*
 * Builds WPF flow documents for two printouts, an assessment report for one engagement and a
 * corrective-action register, and sends them to a printer. Each public method starts from
 * CreateBaseDocument and appends blocks in reading order through the small Add helpers. It then
 * hands the document to ShowPrintDialog, which returns false on cancel and otherwise fits the
 * layout to the chosen printer's printable area before printing. The report also reads photo
 * evidence, floor plans and markers from DatabaseService, and both printouts read the business
 * name from SettingsService. Every call builds a fresh document, so no state carries over between
 * prints.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using DorviTra.Models;

namespace DorviTra.Services;

public static class PrintService
{
    /// <summary>
    /// Sections come out in a fixed order. Executive Summary and Scope are always printed, with the
    /// summary falling back to stock wording when blank, while Methodology, Site Description,
    /// Positive Observations and Conclusion appear only when they have text. The return value is
    /// whatever ShowPrintDialog reports.
    /// </summary>
    public static bool PrintAssessmentReport(
        Engagement engagement,
        Client client,
        IEnumerable<Finding> findings,
        ReportSections sections,
        IEnumerable<CorrectiveAction>? actions = null)
    {
        FlowDocument document = CreateBaseDocument();
        // Settings are loaded on each print, so a changed business name shows up without
        // restarting.
        AddHeading(document, SettingsService.Load().BusinessName.ToUpperInvariant(), 20, FontWeights.Bold);
        AddHeading(document, "Security Assessment Report", 18, FontWeights.Bold);
        AddParagraph(document, "Client: " + client.Organization, FontWeights.Bold);
        AddParagraph(document, "Assessment Project: " + engagement.Title);
        AddParagraph(document, $"Date: {DateTime.Today:MMMM d, yyyy}");

        AddSection(document, "Executive Summary");
        AddParagraph(document, string.IsNullOrWhiteSpace(sections.ExecutiveSummary)
            ? "This report summarizes the conditions documented during the assessment and presents prioritized recommendations for consideration."
            : sections.ExecutiveSummary);

        AddSection(document, "Scope");
        if (!string.IsNullOrWhiteSpace(engagement.Scope))
        {
            AddParagraph(document, engagement.Scope);
        }
        // This category line is printed even when the free-text scope above it is blank.
        AddParagraph(document, "Included guided-assessment categories: " + FacilityCatalog.ScopeSummary(engagement.AssessmentScope, engagement.Scope));

        if (!string.IsNullOrWhiteSpace(sections.Methodology))
        {
            AddSection(document, "Methodology");
            AddParagraph(document, sections.Methodology);
        }

        if (!string.IsNullOrWhiteSpace(sections.SiteDescription))
        {
            AddSection(document, "Site Description");
            AddParagraph(document, sections.SiteDescription);
        }

        if (!string.IsNullOrWhiteSpace(sections.PositiveObservations))
        {
            AddSection(document, "Positive Observations");
            AddParagraph(document, sections.PositiveObservations);
        }

        // The findings are materialised once because they are enumerated several times: for the
        // photo filter, the count check and the indexed loop. Photos are kept only if they are
        // flagged for the report, belong to one of these findings and still exist on disk, so a
        // missing photo file is dropped quietly rather than printed as a load-failure note.
        List<Finding> findingList = findings.ToList();
        List<PhotoEvidence> photos = DatabaseService.GetPhotoEvidence()
            .Where(p => p.IncludeInReport && findingList.Any(f => f.Id == p.FindingId) && File.Exists(p.FilePath))
            .ToList();
        // With no findings, this message follows the previous section directly under no heading of
        // its own.
        if (findingList.Count == 0)
        {
            AddParagraph(document, "No findings have been entered for this assessment project.");
        }
        else
        {
            for (int i = 0; i < findingList.Count; i++)
            {
                Finding finding = findingList[i];
                // Numbering is 1-based by position in the sequence passed in, so the caller's
                // ordering decides the finding numbers.
                AddSection(document, $"Finding {i + 1}: {finding.Title}");
                // The score is printed against a fixed maximum of 25, for example "Risk: High
                // (12/25)".
                AddParagraph(document, $"Category: {finding.Category}    Risk: {finding.Rating} ({finding.Score}/25)", FontWeights.Bold);
                AddSubheading(document, "Observed Condition");
                AddParagraph(document, finding.Condition);
                AddSubheading(document, "Potential Impact");
                AddParagraph(document, finding.Impact);
                AddSubheading(document, "Recommendation");
                AddParagraph(document, finding.Recommendation);
                // Embed any report-ready evidence photos that belong to this
                // finding, primary photos first.
                foreach (PhotoEvidence photo in photos
                             .Where(p => p.FindingId == finding.Id)
                             .OrderByDescending(p => p.IsPrimary)
                             .ThenBy(p => p.AddedDate))
                {
                    // Evidence photos are capped at 520 wide, narrower than the 600 used for floor
                    // plans, and AddImage also caps height at 420.
                    AddImage(document, photo.FilePath, 520);
                    AddCaption(document, BuildPhotoCaption(photo));
                }
            }
        }

        // A null or empty action list leaves the summary section out entirely, unlike the
        // register, which prints a message instead.
        List<CorrectiveAction> actionList = (actions ?? Array.Empty<CorrectiveAction>()).ToList();
        if (actionList.Count > 0)
        {
            AddSection(document, "Corrective-Action Summary");
            // Seven fixed columns totalling 640 device-independent units. The header row and each
            // data row pass exactly seven values in the same order.
            Table actionTable = new()
            {
                CellSpacing = 0
            };
            actionTable.Columns.Add(new TableColumn { Width = new GridLength(110) });
            actionTable.Columns.Add(new TableColumn { Width = new GridLength(155) });
            actionTable.Columns.Add(new TableColumn { Width = new GridLength(70) });
            actionTable.Columns.Add(new TableColumn { Width = new GridLength(68) });
            actionTable.Columns.Add(new TableColumn { Width = new GridLength(70) });
            actionTable.Columns.Add(new TableColumn { Width = new GridLength(52) });
            actionTable.Columns.Add(new TableColumn { Width = new GridLength(115) });
            // AddTableRow always writes into RowGroups[0], so this group must exist before the
            // first row is added.
            actionTable.RowGroups.Add(new TableRowGroup());
            AddTableRow(actionTable, true, "Finding", "Corrective Action", "Owner", "Due", "Status", "%", "Notes");
            foreach (CorrectiveAction action in actionList)
            {
                // A missing due date prints as an empty cell, and a set one prints in the form
                // 2024-03-05.
                AddTableRow(actionTable, false, action.FindingTitle, action.ActionText, action.Owner, action.DueDate?.ToString("yyyy-MM-dd") ?? "", action.Status, $"{action.PercentComplete}%", action.Notes);
            }
            document.Blocks.Add(actionTable);
        }

        // Floor plans and marker legend.
        var floorPlans = DatabaseService.GetFloorPlans(engagement.Id).Where(p => File.Exists(p.ImagePath)).ToList();
        // Plans whose image file is gone are skipped before the appendix heading is decided, so
        // the appendix appears only if at least one plan image exists.
        if (floorPlans.Count > 0)
        {
            AddSection(document, "Appendix A — Floor Plans");
            foreach (var plan in floorPlans)
            {
                AddSubheading(document, plan.Name);
                var markers = DatabaseService.GetFloorPlanMarkers(plan.Id);
                // The annotated image is produced as a file path and printed through AddImage, so
                // a failure to load it becomes the "could not be loaded" note rather than stopping
                // the print.
                string annotatedImage = FloorPlanReportRenderer.CreateAnnotatedImage(plan, markers);
                AddImage(document, annotatedImage, 600);
                if (markers.Count > 0)
                {
                    AddCaption(document, "Numbered markers correspond to the key below.");
                    for (int i = 0; i < markers.Count; i++)
                    {
                        // The zero-based position i is passed with each marker so the legend
                        // follows the order GetFloorPlanMarkers returned.
                        AddParagraph(document, FloorPlanReportRenderer.MarkerLegend(markers[i], i));
                    }
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(sections.Conclusion))
        {
            AddSection(document, "Conclusion");
            AddParagraph(document, sections.Conclusion);
        }
        // The organisation name becomes part of the print job description shown in the print
        // queue.
        return ShowPrintDialog(document, "Assessment Report - " + client.Organization);
    }

    /// <summary>
    /// Prints every action passed in as an eight-column table (widths totalling 614), or a single
    /// message line when there are none.
    /// </summary>
    public static bool PrintCorrectiveActionRegister(IEnumerable<CorrectiveAction> actions)
    {
        FlowDocument document = CreateBaseDocument();
        AddHeading(document, SettingsService.Load().BusinessName.ToUpperInvariant(), 20, FontWeights.Bold);
        AddHeading(document, "Corrective Action Register", 18, FontWeights.Bold);
        // The register stamps date and time from DateTime.Now, whereas the report prints only
        // today's date.
        AddParagraph(document, $"Printed: {DateTime.Now:MMMM d, yyyy h:mm tt}");

        List<CorrectiveAction> actionList = actions.ToList();
        if (actionList.Count == 0)
        {
            AddParagraph(document, "No corrective actions are currently recorded.");
        }
        else
        {
            Table table = new()
            {
                CellSpacing = 0
            };
            table.Columns.Add(new TableColumn { Width = new GridLength(112) });
            table.Columns.Add(new TableColumn { Width = new GridLength(88) });
            table.Columns.Add(new TableColumn { Width = new GridLength(120) });
            table.Columns.Add(new TableColumn { Width = new GridLength(58) });
            table.Columns.Add(new TableColumn { Width = new GridLength(58) });
            table.Columns.Add(new TableColumn { Width = new GridLength(58) });
            table.Columns.Add(new TableColumn { Width = new GridLength(38) });
            table.Columns.Add(new TableColumn { Width = new GridLength(82) });
            table.RowGroups.Add(new TableRowGroup());
            AddTableRow(table, true, "Client / Project", "Finding", "Corrective Action", "Owner", "Due", "Status", "%", "Notes");
            foreach (CorrectiveAction action in actionList)
            {
                // For example, ClientName "ABC" and ProjectTitle "Audit" give "ABC — Audit", while
                // a blank client name gives just "Audit".
                AddTableRow(table, false,
                    string.IsNullOrWhiteSpace(action.ClientName) ? action.ProjectTitle : action.ClientName + " — " + action.ProjectTitle,
                    action.FindingTitle,
                    action.ActionText,
                    action.Owner,
                    action.DueDate?.ToString("yyyy-MM-dd") ?? "",
                    action.Status,
                    $"{action.PercentComplete}%",
                    action.Notes);
            }
            document.Blocks.Add(table);
        }
        return ShowPrintDialog(document, "Corrective Action Register");
    }

    /// <summary>
    /// An infinite ColumnWidth keeps the flow content in one column. The 48 padding here is
    /// replaced with 40 once a printer has been chosen.
    /// </summary>
    private static FlowDocument CreateBaseDocument()
    {
        return new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 10.5,
            PagePadding = new Thickness(48),
            ColumnGap = 0,
            ColumnWidth = double.PositiveInfinity
        };
    }

    private static bool ShowPrintDialog(FlowDocument document, string description)
    {
        PrintDialog dialog = new();
        // ShowDialog returns a nullable bool, and only an explicit true goes on to print; cancel
        // or close returns false without printing.
        if (dialog.ShowDialog() != true)
        {
            return false;
        }
        // The page size and column width are set to the printable area so the flow document
        // paginates as one full-width column per sheet. The paginator's PageSize is set as well so
        // its page breaks match those dimensions.
        document.PageHeight = dialog.PrintableAreaHeight;
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PagePadding = new Thickness(40);
        document.ColumnWidth = dialog.PrintableAreaWidth;
        IDocumentPaginatorSource source = document;
        DocumentPaginator paginator = source.DocumentPaginator;
        paginator.PageSize = new System.Windows.Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        dialog.PrintDocument(paginator, description);
        return true;
    }

    /// <summary>
    /// BitmapCacheOption.OnLoad reads the whole image during EndInit, so the file is not held open
    /// afterwards, and Freeze makes the bitmap read-only. Uniform stretch keeps the aspect ratio
    /// within the width cap passed in and the 420 height cap.
    /// </summary>
    private static void AddImage(FlowDocument document, string path, double maxWidth)
    {
        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // UriKind.Absolute makes a relative path throw here, which the catch below turns into
            // the note.
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            Image image = new()
            {
                Source = bitmap,
                Stretch = System.Windows.Media.Stretch.Uniform,
                MaxWidth = maxWidth,
                MaxHeight = 420,
                Margin = new Thickness(0, 6, 0, 3)
            };
            BlockUIContainer container = new(image) { TextAlignment = TextAlignment.Center };
            document.Blocks.Add(container);
        }
        catch
        {
            // A damaged or unsupported image should not prevent the rest of the
            // report from printing. A note naming the file is printed instead.
            AddParagraph(document, "Image could not be loaded: " + Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Joins the non-blank parts in a fixed order. For example, Caption "Rear door", Location
    /// "Dock" and stage "Before" give "Rear door | Location: Dock | Before". If all three are blank
    /// the result is "", which AddCaption skips.
    /// </summary>
    private static string BuildPhotoCaption(PhotoEvidence photo)
    {
        List<string> parts = new();
        if (!string.IsNullOrWhiteSpace(photo.Caption))
        {
            parts.Add(photo.Caption);
        }
        if (!string.IsNullOrWhiteSpace(photo.Location))
        {
            parts.Add("Location: " + photo.Location);
        }
        if (!string.IsNullOrWhiteSpace(photo.EvidenceStage))
        {
            parts.Add(photo.EvidenceStage);
        }
        return string.Join(" | ", parts);
    }

    private static void AddCaption(FlowDocument document, string text)
    {
        // Skipping blank text avoids an empty italic line with its bottom margin under the image.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            FontStyle = FontStyles.Italic,
            FontSize = 9,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });
    }

    private static void AddHeading(FlowDocument document, string text, double size, FontWeight weight)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            FontSize = size,
            FontWeight = weight,
            Margin = new Thickness(0, 0, 0, 8)
        });
    }

    /// <summary>
    /// KeepWithNext holds the heading on the same page as the block that follows it, so a section
    /// title is not left alone at a page bottom.
    /// </summary>
    private static void AddSection(FlowDocument document, string text)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 14, 0, 5),
            KeepWithNext = true
        });
    }

    private static void AddSubheading(FlowDocument document, string text)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 7, 0, 2),
            KeepWithNext = true
        });
    }

    private static void AddParagraph(FlowDocument document, string text, FontWeight? weight = null)
    {
        // A null text is printed as an empty paragraph, and a missing weight means normal.
        document.Blocks.Add(new Paragraph(new Run(text ?? string.Empty))
        {
            FontWeight = weight ?? FontWeights.Normal,
            Margin = new Thickness(0, 0, 0, 5)
        });
    }

    /// <summary>
    /// Adds one bordered cell per value in argument order, so callers pass one value per table
    /// column. Header rows are bold on light gray, and nulls print as empty cells.
    /// </summary>
    private static void AddTableRow(Table table, bool header, params string[] values)
    {
        TableRow row = new()
        {
            FontWeight = header ? FontWeights.Bold : FontWeights.Normal
        };
        if (header)
        {
            row.Background = System.Windows.Media.Brushes.LightGray;
        }
        foreach (string value in values)
        {
            Paragraph paragraph = new(new Run(value ?? string.Empty))
            {
                Margin = new Thickness(2),
                TextAlignment = TextAlignment.Left
            };
            row.Cells.Add(new TableCell(paragraph)
            {
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(3)
            });
        }
        table.RowGroups[0].Rows.Add(row);
    }
}
