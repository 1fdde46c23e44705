/*
 * One game of the launcher's catalogue. MakeCatalog reads an array of these from the embedded
 * catalog.json with DataContractJsonSerializer, which fills the public fields by name; a field the
 * file leaves out stays null or false. The serializer takes classes without attributes only
 * when they are public. Art fields name embedded resources.
 */

/// <summary>Тоглоомын сангийн нэг тоглоом.</summary>
public sealed class GameEntry {
  public string Id, Title, Edition, Summary, Cover, Header, Logo;
  public string[] Gallery, GalleryTitles, Guides;
  public bool InProgress;
  public GameSample[] Samples;
}

/// <summary>Орчуулгын нэг жишээ.</summary>
public sealed class GameSample {
  public string Category, Title, Body, ArtResource, Cover, Portrait;
}
