namespace CalmeNo.Grasshopper.Graph;

/// <summary>
/// A library component as GraphVocabulary names it: display name, category and subcategory. A
/// null subcategory accepts any.
/// </summary>
public sealed class VocabularyEntry
{
    public VocabularyEntry(string canonicalName, string category, string? subCategory)
    {
        CanonicalName = canonicalName;
        Category = category;
        SubCategory = subCategory;
    }

    public string CanonicalName { get; }
    public string Category { get; }
    public string? SubCategory { get; }
}
