namespace CylaTix.Core;

public static partial class HomophoneMap
{
    /// <summary>
    /// Homophone groups, lowercase, words of a group separated by spaces and groups by '|'.
    /// </summary>
    private const string GroupsRaw =
        "to too two|there their they're|your you're|its it's|whose who's|here hear|where wear ware|" +
        "right write rite wright|know no|knew new|knight night|knot not|one won|four for fore|eight ate|" +
        "by buy bye|see sea|be bee|wait weight|way weigh whey|week weak|wood would|hole whole|" +
        "our hour|sun son|some sum|piece peace|plain plane|principal principle|stationary stationery|" +
        "complement compliment|cite site sight|rain reign rein|road rode rowed|sale sail|tail tale|" +
        "threw through|through thru|flour flower|mail male|meet meat|pair pare pear|break brake|" +
        "steal steel|allowed aloud|affect effect|accept except|waist waste|weather whether|which witch|" +
        "wrap rap|ring wring|role roll|sole soul|cell sell|cent scent sent|dear deer|die dye|" +
        "fair fare|grate great|hair hare|heal heel he'll|higher hire|idle idol|in inn|lead led|" +
        "made maid|morning mourning|need knead|pail pale|patience patients|poor pour pore|" +
        "presence presents|rose rows|seam seem|seen scene|shone shown|stair stare|suite sweet|" +
        "tide tied|toe tow|vain vein vane|wail whale|we'd weed|wine whine|yoke yolk|bare bear|" +
        "berry bury|blew blue|board bored|brews bruise|ceiling sealing|cereal serial|" +
        "chews choose|coarse course|council counsel|desert dessert|dual duel|ewe you|find fined|" +
        "flew flu flue|gorilla guerrilla|guessed guest|heard herd|hymn him|jeans genes|lessen lesson|" +
        "loan lone|marry merry|miner minor|missed mist|mode mowed|muscle mussel|naval navel|" +
        "oar or ore|overdo overdue|passed past|pause paws|peak peek pique|pedal peddle|" +
        "plum plumb|pray prey|profit prophet|quarts quartz|raise rays|real reel|residence residents|" +
        "root route|rung wrung|sew so sow|soar sore|sighed side|slay sleigh|" +
        "stake steak|storey story|straight strait|tea tee|team teem|then than|vary very|" +
        "wade weighed|war wore|ward warred|we wee|wary weary|warn worn|whirled world|yore your";

    /// <summary>
    /// Sound-alike multiword phrases, each "heard phrase&gt;candidate:lane,candidate:lane" and the
    /// entries separated by '|'. Lanes: e exact, r reduced, l letter-concat, c compound.
    /// </summary>
    private const string SegmentationsRaw =
        "mark us>marcus:e|jack son>jackson:e|nell son>nelson:e|ed ward>edward:e|carol line>caroline:r|" +
        "dee ann>deanne:e|eric son>erickson:e|" +
        "e mail>email:l|j son>json:l|i phone>iphone:l|pdf s>pdfs:l|" +
        "any one>anyone:c|every one>everyone:c|some one>someone:c|any way>anyway:c|may be>maybe:c|" +
        "every day>everyday:c|in to>into:c|with out>without:c|can not>cannot:c|some times>sometimes:c|" +
        "lap top>laptop:c|key board>keyboard:c|note book>notebook:c|some thing>something:c|" +
        "any thing>anything:c|every thing>everything:c|it self>itself:c|your self>yourself:c|" +
        "data base>database:c|web site>website:c|work flow>workflow:c|time line>timeline:c|" +
        "a head>ahead:r|a part>apart:r|a cross>across:r|a long>along:r|a round>around:r";
}
