/*
 * Holds a fixed, in-memory list of security-assessment topics, each a term paired with the
 * category it belongs to, plus a sorted list of the category names. Static initializers build both
 * lists once, the first time the class is used. Build fills a list through its local add helper,
 * one call per category, then sorts the whole list by category and then by term. Categories is
 * derived from the finished Terms list, so it holds only names that have at least one term.
 */
using DorviTra.Models;

namespace DorviTra.Services;

public static class KnowledgeCatalog
{
    /// <summary>
    /// This must stay above Categories, because static initializers run in textual order. If it
    /// moved below, Terms would still be null while Categories is computed, and the Select would
    /// throw.
    /// </summary>
    public static IReadOnlyList<KnowledgeTerm> Terms { get; } = Build();

    /// <summary>
    /// Collects the category names from every term, removes duplicates with the default
    /// case-sensitive string equality, and sorts them with the default comparer, which compares by
    /// the current culture. Two category names that differed only in case would both appear here,
    /// even though term names are de-duplicated case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } =
        Terms.Select(x => x.Category)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

    /// <summary>
    /// Returns every category-term pair as a new list. The order of the add calls below does not
    /// affect the result, because the list is sorted before it is returned.
    /// </summary>
    private static List<KnowledgeTerm> Build()
    {
        // Shared with the add local function, which appends to it on each call.
        var result = new List<KnowledgeTerm>();

        // Appends one KnowledgeTerm for each distinct term under the given category. Duplicates
        // are removed only within a single call, ignoring case, so add("X", "Gates", "gates") adds
        // one term, "Gates", the first spelling seen. The same term passed in two separate calls,
        // or under two categories, is kept each time. An empty term list adds nothing, and that
        // category then never appears in Categories.
        void add(string category, params string[] terms)
        {
            // Terms are not trimmed or checked for blank values, so each string is stored exactly
            // as written.
            result.AddRange(terms
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(term => new KnowledgeTerm
                {
                    Category = category,
                    Term = term
                }));
        }

        // "Mantraps" and "Restricted Areas" are repeated under Data Centers and Chemical
        // Facilities, so each has two separate entries in Terms.
        add("Access Control",
            "Access Authorization",
            "Access Levels",
            "Access Review",
            "Anti-Passback",
            "Badge Audit",
            "Badge Readers",
            "Biometric Readers",
            "Card Access",
            "Credential Activation",
            "Credential Deactivation",
            "Credential Expiration",
            "Credential Issuance",
            "Credential Management",
            "Door Controllers",
            "Door Held Open Alarm",
            "Door Position Monitoring",
            "Electric Strikes",
            "Electronic Access Control",
            "Forced Door Alarm",
            "Interlocks",
            "Keypads",
            "Magnetic Locks",
            "Mantraps",
            "Mobile Credentials",
            "PIN Pads",
            "Remote Door Release",
            "Restricted Areas",
            "Role-Based Access",
            "Smart Cards",
            "Tailgating",
            "Temporary Credentials",
            "Turnstiles",
            "Two-Person Access",
            "Vestibules");

        // "Master Keys" is also listed under Hotels and Hospitality, so it appears twice in Terms,
        // once for each category.
        add("Key Control",
            "Core Control",
            "Electronic Key Cabinets",
            "Emergency Keys",
            "High-Security Keys",
            "Key Audits",
            "Key Authorization",
            "Key Cabinets",
            "Key Custodians",
            "Key Duplication",
            "Key Inventory",
            "Key Issuance",
            "Key Logs",
            "Key Recovery",
            "Key Return",
            "Key Rings",
            "Key Storage",
            "Key Tracking",
            "Lost Keys",
            "Master Keys",
            "Mechanical Key Control",
            "Rekeying",
            "Restricted Keyways",
            "Spare Keys",
            "Unreturned Keys");

        // "Identity Verification" is repeated under Personnel Security and Reception and Lobby,
        // and "Vendor Access" under Hotels and Hospitality; each copy is kept as its own entry.
        // The category name "Visitor Management" is also a term under Education.
        add("Visitor Management",
            "Badge Recovery",
            "Contractor Access",
            "Delivery Drivers",
            "Escort Requirements",
            "Foreign Visitors",
            "Host Approval",
            "Identity Verification",
            "Lobby Control",
            "Pre-Registration",
            "Reception Procedures",
            "Temporary Badges",
            "Visitor Agreements",
            "Visitor Badges",
            "Visitor Logs",
            "Visitor Registration",
            "Visitor Screening",
            "Visitor Sign-Out",
            "Visitor System",
            "Vendor Access");

        add("CCTV",
            "Analytics",
            "Blind Spots",
            "Camera Coverage",
            "Camera Fields of View",
            "Camera Health Monitoring",
            "Camera Maintenance",
            "Camera Placement",
            "Camera Resolution",
            "Camera Tampering",
            "Covert Cameras",
            "Digital Video Recorders",
            "Facial Recognition",
            "Fixed Cameras",
            "Image Quality",
            "License Plate Recognition",
            "Live Monitoring",
            "Low-Light Performance",
            "Night Vision",
            "Network Video Recorders",
            "Pan-Tilt-Zoom Cameras",
            "Privacy Masking",
            "Recording Retention",
            "Remote Viewing",
            "Storage Capacity",
            "Time Synchronization",
            "Video Export",
            "Video Management Systems");

        // "Alarm Response" here is also a term under Security Officers.
        add("Alarm Systems",
            "Alarm Annunciation",
            "Alarm Monitoring",
            "Alarm Response",
            "Alarm Verification",
            "Beam Detectors",
            "Door Contacts",
            "Duress Alarms",
            "Glass Break Sensors",
            "Hold-Up Alarms",
            "Intrusion Panels",
            "Motion Detectors",
            "Panic Buttons",
            "Perimeter Sensors",
            "Silent Alarms",
            "Tamper Detection",
            "Window Contacts");

        // "Landscaping" is also under CPTED, "Gates" under Residential and "Vehicle Gates" under
        // Transportation; each copy keeps its own entry.
        add("Perimeter Security",
            "Anti-Climb Measures",
            "Anti-Ram Protection",
            "Barrier Arms",
            "Bollards",
            "Boundary Definition",
            "Crash-Rated Barriers",
            "Fence Condition",
            "Fence Height",
            "Fence Openings",
            "Fence Sensors",
            "Fencing",
            "Gates",
            "Guard Houses",
            "Jersey Barriers",
            "Landscaping",
            "Pedestrian Gates",
            "Perimeter Detection",
            "Perimeter Patrols",
            "Razor Wire",
            "Vehicle Gates",
            "Vehicle Standoff");

        // "Emergency Lighting" also appears under Fire and Life Safety.
        add("Exterior Lighting",
            "Building-Mounted Lighting",
            "Dark Areas",
            "Emergency Lighting",
            "Exterior Illumination",
            "Glare Control",
            "Lighting Controls",
            "Lighting Levels",
            "Lighting Maintenance",
            "Motion Lighting",
            "Parking Lot Lighting",
            "Pathway Lighting",
            "Photocells",
            "Pole Lighting",
            "Shadowing",
            "Timer Controls",
            "Uniformity");

        // After sorting, this category follows "CCTV", because the two names first differ at their
        // second letter and C comes before P.
        add("CPTED",
            "Activity Support",
            "Defensible Space",
            "Landscaping",
            "Maintenance",
            "Natural Access Control",
            "Natural Surveillance",
            "Ownership Cues",
            "Sight Lines",
            "Space Management",
            "Target Hardening",
            "Territorial Reinforcement",
            "Wayfinding");

        // This category shares many terms with the two guarding categories below, such as "Post
        // Orders", "Supervision", "Patrol Routes" and "Training". Each shared term is stored once
        // per category, not merged.
        add("Security Officers",
            "Alarm Response",
            "Armed Officers",
            "Body-Worn Cameras",
            "Contract Guard Force",
            "Dispatch Procedures",
            "Duty Equipment",
            "Guard Force",
            "Incident Response",
            "Patrol Frequency",
            "Patrol Routes",
            "Post Orders",
            "Radio Procedures",
            "Relief Procedures",
            "Report Writing",
            "Staffing Levels",
            "Supervision",
            "Tour Verification",
            "Training",
            "Uniforms",
            "Unarmed Officers");

        // "Duty Equipment", "Post Orders" and "Supervision" repeat terms from Security Officers.
        add("Armed Security Guarding",
            "Armed Officer Authorization",
            "Background Screening",
            "Duty Ammunition",
            "Duty Equipment",
            "Firearms Qualification",
            "Licensing",
            "Post Orders",
            "Supervision",
            "Use of Force",
            "Weapons Storage");

        // "Incident Reporting" is also a term under Incident Management.
        add("Unarmed Security Guarding",
            "Access Control Duties",
            "Communications",
            "Incident Reporting",
            "Patrol Frequency",
            "Patrol Routes",
            "Post Orders",
            "Relief Procedures",
            "Report Writing",
            "Staffing Levels",
            "Supervision",
            "Training");

        // "Assembly Areas" is shared with Fire and Life Safety, "Mass Notification" with
        // Communications, and "Lockdown" with Active Assailant. "Training" is both a term here and
        // a category name, and the two are never matched against each other.
        add("Emergency Preparedness",
            "Accountability",
            "Active Assailant Response",
            "Assembly Areas",
            "Continuity Procedures",
            "Drills",
            "Emergency Contacts",
            "Emergency Operations Center",
            "Emergency Plans",
            "Emergency Roles",
            "Evacuation",
            "Family Reunification",
            "Incident Command",
            "Lockdown",
            "Mass Notification",
            "Mutual Aid",
            "Reentry",
            "Shelter-in-Place",
            "Tabletop Exercises",
            "Training");

        add("Fire and Life Safety",
            "Assembly Areas",
            "Emergency Lighting",
            "Exit Doors",
            "Exit Signs",
            "Fire Alarm Systems",
            "Fire Doors",
            "Fire Extinguishers",
            "Fire Watch",
            "Means of Egress",
            "Occupant Accountability",
            "Smoke Detection",
            "Sprinkler Systems");

        // "Case Management" is also a term under Investigations.
        add("Workplace Violence",
            "Behavioral Indicators",
            "Case Management",
            "De-Escalation",
            "Employee Assistance",
            "Protective Orders",
            "Reporting Channels",
            "Response Procedures",
            "Threat Assessment Team",
            "Threat Intake",
            "Threat Management",
            "Workplace Violence Policy");

        add("Insider Threat",
            "Access Reviews",
            "Behavioral Reporting",
            "Data Protection",
            "Insider Reporting",
            "Least Privilege",
            "Monitoring",
            "Privileged Access",
            "Separation of Duties",
            "Termination Procedures",
            "User Activity",
            "User Behavior Analytics");

        // "Identity Verification" here is a third copy of that term, alongside the ones under
        // Visitor Management and Reception and Lobby.
        add("Personnel Security",
            "Background Checks",
            "Badging",
            "Credential Revocation",
            "Employee Screening",
            "Identity Verification",
            "Offboarding",
            "Onboarding",
            "Periodic Reinvestigation",
            "Pre-Employment Screening",
            "Reference Checks",
            "Suitability",
            "Termination Checklist");

        // "Equipment Protection" is also under Manufacturing and Construction Security.
        add("Cyber-Physical Security",
            "Communications Rooms",
            "Equipment Protection",
            "Industrial Control Systems",
            "IT Asset Protection",
            "Network Cabinets",
            "Operational Technology",
            "Physical Access Logs",
            "Server Rooms",
            "Telecommunications Closets",
            "Utility Control Systems");

        // "Policy Review" is also a term under General Recommendations.
        add("Security Policies",
            "Access Control Policy",
            "Acceptable Use",
            "Alarm Response Policy",
            "Emergency Policy",
            "Incident Reporting Policy",
            "Key Control Policy",
            "Policy Approval",
            "Policy Exceptions",
            "Policy Review",
            "Security Governance",
            "Security Policy",
            "Visitor Policy");

        add("Training",
            "Access Control Training",
            "Active Assailant Training",
            "Adult Learning",
            "Badge Training",
            "Contractor Orientation",
            "Emergency Response Training",
            "Exercise Evaluation",
            "Key Control Training",
            "New Employee Orientation",
            "Refresher Training",
            "Security Awareness",
            "Supervisor Training",
            "Training Records",
            "Visitor Procedures");

        // "Corrective Actions" and "Investigations" are terms here and also category names further
        // down.
        add("Incident Management",
            "After-Action Review",
            "Case Numbering",
            "Chain of Custody",
            "Corrective Actions",
            "Evidence Preservation",
            "Incident Classification",
            "Incident Documentation",
            "Incident Reporting",
            "Investigations",
            "Lessons Learned",
            "Notification Escalation",
            "Root Cause Analysis");

        add("Business Continuity",
            "Alternate Locations",
            "Backup Power",
            "Business Impact Analysis",
            "Continuity Planning",
            "Critical Functions",
            "Crisis Communications",
            "Dependency Analysis",
            "Disaster Recovery",
            "Recovery Priorities",
            "Recovery Time Objectives",
            "Resumption Procedures",
            "Succession Planning");

        add("Physical Barriers",
            "Ballistic Protection",
            "Doors",
            "Glazing",
            "Hatches",
            "Locks",
            "Roof Access",
            "Roll-Up Doors",
            "Security Film",
            "Security Screens",
            "Shutters",
            "Walls",
            "Windows");

        // "Package Inspection" is also a term under Mail and Packages.
        add("Loading Docks",
            "Delivery Scheduling",
            "Dock Access",
            "Dock Doors",
            "Driver Identification",
            "Package Inspection",
            "Receiving Controls",
            "Shipping Controls",
            "Trailer Security",
            "Vehicle Screening");

        // "Lighting" here is a plain term and has no link to the "Exterior Lighting" category.
        add("Parking Areas",
            "Accessible Routes",
            "Employee Parking",
            "Lighting",
            "Parking Permits",
            "Pedestrian Routes",
            "Reserved Parking",
            "Visitor Parking",
            "Vehicle Access",
            "Vehicle Identification",
            "Video Coverage");

        // "Duress Alarm" is singular here and "Duress Alarms" is plural under Alarm Systems, so
        // even the case-insensitive de-duplication would treat them as different strings.
        add("Reception and Lobby",
            "Duress Alarm",
            "Front Desk Security",
            "Identity Verification",
            "Lobby Barriers",
            "Lobby Security",
            "Mail Handling",
            "Reception Desk",
            "Visitor Screening",
            "Waiting Areas");

        add("Mail and Packages",
            "Courier Procedures",
            "Mail Screening",
            "Package Inspection",
            "Package Storage",
            "Receiving Areas",
            "Suspicious Packages",
            "Unknown Deliveries");

        add("Warehouse",
            "Cage Storage",
            "Forklift Access",
            "High-Value Storage",
            "Inventory Protection",
            "Inventory Reconciliation",
            "Loading Dock Security",
            "Shipping Security",
            "Warehouse Access");

        // "Hazardous Materials" also appears under Chemical Facilities.
        add("Manufacturing",
            "Equipment Protection",
            "Hazardous Materials",
            "Process Areas",
            "Production Access",
            "Safety Integration",
            "Tool Control",
            "Trade Secrets");

        add("Healthcare",
            "Behavioral Health",
            "Controlled Substances",
            "Emergency Department",
            "Infant Protection",
            "Medication Security",
            "Patient Access",
            "Pharmacy Security",
            "Staff Duress",
            "Visitor Control");

        add("Education",
            "Bus Loading",
            "Campus Perimeter",
            "Classroom Security",
            "Parent Check-In",
            "Reunification",
            "School Resource Officers",
            "Student Access",
            "Student Release",
            "Visitor Management");

        add("Houses of Worship",
            "Children's Ministry",
            "Collection Security",
            "Greeters",
            "Nursery Check-In",
            "Parking Ministry",
            "Protective Team",
            "Service Disruption",
            "Worship Security");

        add("Retail",
            "Cash Handling",
            "Loss Prevention",
            "Point of Sale",
            "Receiving Area",
            "Returns Fraud",
            "Shoplifting",
            "Stockroom Security");

        // "Front Desk Security", "Master Keys" and "Vendor Access" each repeat a term from another
        // category.
        add("Hotels and Hospitality",
            "Front Desk Security",
            "Guest Access",
            "Housekeeping Access",
            "Master Keys",
            "Room Access",
            "Service Areas",
            "Vendor Access");

        // "Water Systems" is also listed under Utilities and Infrastructure, which is a separate
        // category with a similar name.
        add("Utilities",
            "Control Rooms",
            "Critical Infrastructure",
            "Remote Sites",
            "Substations",
            "Transmission Assets",
            "Utility Fencing",
            "Water Systems");

        // "Biometrics" here and "Biometric Readers" under Access Control are different strings and
        // stay separate.
        add("Data Centers",
            "Biometrics",
            "Environmental Monitoring",
            "Mantraps",
            "Redundancy",
            "Server Cabinets",
            "Visitor Escort",
            "White Space Access");

        add("Chemical Facilities",
            "Chemical Storage",
            "Hazardous Materials",
            "Process Security",
            "Restricted Areas",
            "Toxic Inhalation Hazards");

        // "Visitor Control" is also a term under Healthcare.
        add("Government Facilities",
            "Classified Storage",
            "Controlled Areas",
            "Public Access",
            "Secure Areas",
            "Sensitive Information",
            "Visitor Control");

        add("Transportation",
            "Driver Screening",
            "Fleet Management",
            "Rail Security",
            "Transportation Hubs",
            "Vehicle Gates",
            "Vehicle Inspection");

        add("Executive Protection",
            "Executive Offices",
            "Protective Intelligence",
            "Residence Security",
            "Secure Parking",
            "Travel Security");

        // "Asset Identification" is shared with Asset Protection.
        add("Risk Assessment",
            "Asset Identification",
            "Consequence Analysis",
            "Likelihood",
            "Residual Risk",
            "Risk Acceptance",
            "Risk Matrix",
            "Risk Treatment",
            "Threat Identification",
            "Vulnerability Assessment");

        add("Corrective Actions",
            "Action Owner",
            "Completion Evidence",
            "Due Dates",
            "Immediate Actions",
            "Long-Term Actions",
            "Management Acceptance",
            "Short-Term Actions",
            "Verification",
            "Follow-Up");

        // "Documentation" is a term here and also a category name below, and "Management Review"
        // also appears under Security Management.
        add("Audit and Compliance",
            "Audit Evidence",
            "Audit Findings",
            "Compliance Reviews",
            "Corrective Verification",
            "Documentation",
            "Exception Management",
            "Management Review");

        // The category name matches the "Maintenance" term under CPTED only as text. Categories is
        // built from category names alone, so a term never creates a category.
        add("Maintenance",
            "Inspection Schedule",
            "Preventive Maintenance",
            "Repairs",
            "Security Equipment Testing",
            "Service Contracts",
            "Work Orders");

        add("Documentation",
            "Asset Inventory",
            "Contact Lists",
            "Floor Plans",
            "Post Orders",
            "Site Maps",
            "Standard Operating Procedures",
            "System Diagrams");

        // "Emergency Notification" here is repeated under Active Assailant.
        add("Communications",
            "Emergency Notification",
            "Interoperability",
            "Mass Notification",
            "Public Address Systems",
            "Radios",
            "Redundant Communications");

        add("Utilities and Infrastructure",
            "Electrical Rooms",
            "Generator",
            "HVAC Security",
            "Mechanical Rooms",
            "Uninterruptible Power Supply",
            "Water Systems");

        add("Construction Security",
            "Contractor Control",
            "Equipment Protection",
            "Material Security",
            "Site Access",
            "Temporary Fencing",
            "Temporary Lighting");

        add("Special Events",
            "Credentialing",
            "Crowd Management",
            "Event Command",
            "Temporary Barriers",
            "Traffic Control",
            "Vendor Screening");

        add("Residential",
            "Gates",
            "Home Security",
            "Mailbox Security",
            "Neighborhood Watch",
            "Residential Lighting",
            "Residential Video");

        add("Active Assailant",
            "Emergency Notification",
            "Lockdown",
            "Run-Hide-Fight",
            "Safe Rooms",
            "Staff Training",
            "Threat Reporting");

        add("Environmental Hazards",
            "Earthquake Preparedness",
            "Flood Protection",
            "Severe Weather",
            "Tornado Shelters",
            "Wildfire Preparedness",
            "Winter Storms");

        add("Asset Protection",
            "Asset Identification",
            "Asset Tracking",
            "High-Value Assets",
            "Inventory Controls",
            "Secure Storage",
            "Tamper Evidence");

        add("Investigations",
            "Case Management",
            "Evidence Storage",
            "Interview Rooms",
            "Investigative Notes",
            "Report Approval",
            "Witness Interviews");

        add("Security Management",
            "Governance",
            "Key Performance Indicators",
            "Management Review",
            "Metrics",
            "Program Reviews",
            "Resource Planning",
            "Strategic Planning");

        // This is the last call, but its position does not decide where its terms land. The final
        // sort places this category after "Fire and Life Safety" and before "Government
        // Facilities" by name.
        add("General Recommendations",
            "Annual Assessment",
            "Best Practices",
            "Continuous Improvement",
            "Management Oversight",
            "Policy Review",
            "Program Maturity",
            "Quality Assurance");

        // Sorts by category and then by term within each category, both with the culture-sensitive
        // default comparer, and copies the result into a new list. OrderBy is stable, so if one
        // category ever held the same term twice, which can only happen through two add calls with
        // the same category name, those entries would stay next to each other in insertion order.
        // A term shared across categories is not grouped: one "Landscaping" entry lands in the
        // CPTED block and the other in the Perimeter Security block.
        return result
            .OrderBy(x => x.Category)
            .ThenBy(x => x.Term)
            .ToList();
    }
}
