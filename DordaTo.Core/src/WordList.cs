/*
 * Turns one fixed block of text into the read-only word list used for passphrases. The embedded
 * string is split on spaces and line breaks, filtered down to tokens of three to eight lowercase
 * ASCII letters, stripped of repeats and stored once in a static field during type initialization.
 * Nothing reads files or the network, so the list depends only on the text compiled into the
 * assembly. Callers see only Words, since Build and the raw text stay private, and the list is
 * built once and then shared by every reader.
 */
namespace DordaTo.Core;

/// <summary>
/// Holds no mutable state: its only data are the constant Raw text and the Words list derived from
/// it. Because Raw is a compile-time constant rather than a static field, the Words initializer can
/// read it without depending on declaration order. The runtime runs Build once, during type
/// initialization, before Words is first read.
/// </summary>
public static class WordList
{
    /// <summary>
    /// A curated list of common, easy-to-type words for passphrases.
    /// No dependency to /usr/share/dict/words; deterministic across machines.
    /// </summary>
    private const string Raw = """
        able acid acorn actor adapt adobe agent agile album alert algae alley alloy almond alpine amber ample anchor
        angle ankle annual apple april apron arcade arch arena argue armor army aroma arrow artist ashore aspen atlas
        attic audio august autumn avenue award awake axis bacon badge bagel baker balcony ballet bamboo banana band banjo
        banner barley barn barrel basin basket batch beach beacon beam bean bear beaver bed beetle begin bell belt bench
        berry bicycle binder birch bird biscuit bison blade blanket blaze blend blink bloom blossom blue blush board boat
        bobcat bold bolt bonus book boost boot border bottle boulder bounce bowl box brain branch brave bread breeze brick
        bridge brief bright brisk broom brook brush bubble bucket buckle buddy budget buffalo bugle build bulb bundle
        bunny burger burst butter button buzz cabin cable cactus cadet cake calm camel camera camp canal candle candy
        canoe canvas canyon cape captain carbon card cargo carpet carrot cart carve cash castle casual cedar celery cello
        cement cereal chair chalk champ charm chart chase cheese cherry chess chest chicken chief chili chime chip choir
        chorus cider cinema circle circus citrus city civic clam clap clay clean clerk click cliff climb clock cloud
        clover clown club coach coast cobalt cocoa coconut code coffee coin cold comet comic compass cookie copper coral
        cord corn cottage cotton couch cougar count cove cowboy coyote crab craft crane crater crayon cream creek crest
        cricket crisp crown cruise crumb crystal cube cuckoo cupcake curious curl current curve cushion cycle cypress
        daily dairy daisy dance dash dawn deck decoy deer delta denim depot desert desk detail dial diamond diary diesel
        digit dime diner dinner dish dive dock doctor dollar dolphin domain donkey donut door dove dozen draft dragon
        drama drawer dream dress drift drill drum duck dune dust eager eagle early earth easel east echo eclipse edge
        effort elbow elder elegant elevator elk elm ember emerald empire engine enjoy entry envoy equal error escape
        essay estate ethics event exact exhibit exit expert fable fabric facet factor fairy falcon fame family fancy
        farm fashion feast feather fence fern ferry festival fetch fever fiber fiddle field fig figure film filter final
        finch finger fire fiscal fish flag flame flannel flash flask fleet flint flock flora flour flower fluid flute foam
        focus fog folder folk forest forge fork format fossil fox frame freckle fresh friend fringe frog frost fruit fudge
        fuel galaxy gallery gallon game garage garden garlic garnet gate gather gazelle gecko gem genius gentle geyser
        giant ginger giraffe glacier glad glass glide globe glove glow goat gold golf goose gopher gospel gourd grace
        grain grand grape graph grass gravel gravy great green grid grill grin grove guard guava guest guide guitar gull
        gust habit hammer hamster hand harbor harp harvest hatch hawk hazel health heart hedge helmet herb hero heron
        hickory hidden hill hinge hippo hobby hockey holly honey hood hook hope horizon horn horse hotel hound house
        humble hummus hurdle husky hybrid hymn iceberg icon idea igloo image impact index indigo infant ink inlet input
        insect island ivory jacket jaguar jam jar jasmine jazz jeans jelly jersey jewel jigsaw jockey jolly journal
        journey judge juggle juice jumbo jungle juniper jury kale kayak kennel kernel kettle key kidney kind king kiosk
        kite kitten kiwi knee knight knot koala label ladder lagoon lake lamb lamp lantern laptop large laser latch lava
        lawn layer leader leaf ledge legend lemon lens leopard letter level lever library lilac lily lime linen lion
        liquid list little lizard llama lobby lobster locket lodge logic loom lotus lucky lumber lunar lunch lynx macaw
        magic magnet mango manor maple marble march margin marina market marsh mason meadow medal melody melon member
        memo mental menu merit metal meteor method metro middle mild mill mimic mineral minnow mint minute mirror mist
        mitten mixer moat model modern molar moment monitor monkey month moose morning mosaic moss motel motor mountain
        mouse mule muffin mural museum music mustard myth napkin narrow native nature navy nectar needle nest net neutral
        nickel night noble noodle north notice novel nugget number nutmeg oak oasis oat ocean octave octopus office olive
        omega onion opal open opera optic orange orbit orchard orchid order organ origin osprey otter outdoor oval oven
        owl oyster pacific paddle page pagoda paint palace palm panda panel panther paper parade parcel park parrot party
        pasta pastel patch path patio pause peach peanut pear pebble pecan pedal pelican pencil penguin pepper perch
        piano picnic pigeon pillow pilot pine pioneer pirate pistachio pixel pizza planet plank plaza plenty plum poem
        polar pond pony poppy porch portal potato pottery powder prairie prism prize program prompt proud puffin pulse
        pumpkin pupil puppet puppy purple puzzle pyramid quail quarry quartz queen quest quick quiet quill quilt quiver
        quote rabbit raccoon radar radio radish raft rain rainbow raisin rally ranch range rapid raven razor ready recipe
        record reef relay relic remedy rental rescue resort result ribbon rice ridge rifle rhythm ring ripple river road
        robin robot rocket rodeo roof room rooster rope rose rotor round route rover royal rubber ruby rudder rugby ruler
        rumble rush rustic saddle safari saga sail salad salmon salsa salt sample sand sandal satin sauce sausage savanna
        scale scarf scene school scooter scout script sculpt season secret sector seed segment senior sensor sequel
        shadow shamrock shark shelf shell shelter sheriff shield shine ship shirt shore shovel shrimp signal silk silver
        simple siren sketch skill skirt sky sled slice slogan slope smile smooth snack snail snow soap soccer socket sofa
        solar soldier solid sonic soup south spark sparrow speech sphere spice spider spinach spiral splash sponge spoon
        sport spring sprout spruce square squash squid stable stadium staff stage stamp star statue steady steam steel
        stem stereo stick stone stool storm story stove straw stream street stripe studio sugar suit summer summit sunny
        sunset supper surf swan sweater swift symbol syrup table tablet taco tactic talent tango tank target tartan task
        tavern taxi teacher teapot temple tennis tent terrace texture theater thistle thunder ticket tide tiger timber
        tiny toast token tomato tonic topaz torch tornado tortoise total towel tower toy track tractor trade trail train
        travel tray treaty tree trend tribe trophy tropic trout truck trumpet trunk tulip tuna tundra tunnel turkey turnip
        turtle tuxedo twig twin type umbrella uncle unicorn union unit universe upper urban useful utmost vacuum valley
        valve vanilla vapor vase vault vector velvet vendor venture verse vessel veteran victory video village vintage
        violet violin visit visor vista vital vivid vocal voice volcano voyage waffle wagon walnut walrus wander warm
        wasabi water wave wealth weather wedge whale wheat wheel whistle willow window winter wisdom wizard wolf wombat
        wonder wood wool world worthy wren yacht yard yarn yearly yellow yodel yogurt young zebra zenith zero zigzag zinc
        zipper zone breadth cabbage caramel cashew chestnut cinnamon clementine cobbler crumble custard dumpling eggplant
        fennel granola hazelnut jalapeno kumquat lentil lettuce licorice macaroni marmalade meringue mocha nougat oatmeal
        omelet pancake papaya parsley pastry peppermint pretzel pudding quinoa ravioli rhubarb risotto saffron scallop
        sorbet spaghetti strudel sundae tamale toffee tortilla truffle walnuts zucchini acre aisle arbor attic bay bluff
        bog bramble brine burrow butte cairn cavern chasm cinder clearing cobble crag delve dell dingle eddy estuary fen
        fjord floe gorge grotto gulch heath hollow inlet isle knoll lea levee loch marsh mesa moor nook outcrop pasture
        peak pier plateau pool quay ravine reach rill rapids shoal slate sound spire spur steppe strait swamp tarn terrain
        thicket timberline trench vale wharf wold albatross antelope armadillo badger barracuda bluebird buzzard canary
        caribou catfish chipmunk cobra condor cormorant crow dingo egret ferret flamingo gibbon goldfish gorilla grouse
        hedgehog hornet ibis iguana impala jackal jellyfish kingfish ladybug lemur limpet magpie manatee marmot meerkat
        mongoose narwhal newt ocelot opossum oriole panda pheasant piglet platypus porpoise quokka reindeer salamander
        seahorse seal shrew skunk sloth starling stingray stork swallow tapir termite toucan walleye weasel woodpecker
        yak abacus anvil auger axle beaker bellows bobbin bracket buckle caliper chisel clamp compass crank crowbar dowel
        drill easel funnel gauge gimbal girder grater hacksaw hatchet hinge kettle ladle lathe mallet mortar nozzle pestle
        piston plier pliers pulley ratchet reamer rivet sander scraper shears sieve skillet spatula spindle sprocket
        stapler tongs trowel tweezers vise whisk wrench acrobat author banker barber bishop brewer butler carver cashier
        chef coach courier dancer drummer editor farmer fiddler florist gardener glazier grocer hunter jeweler juggler
        keeper lawyer mayor miner monk nanny nurse painter pastor plumber poet porter potter printer rancher ranger
        referee sailor scholar singer skater smith tailor tutor usher vicar waiter weaver welder writer
        """;

    /// <summary>
    /// Produces the list in three steps: tokenize, filter, deduplicate. The raw string literal
    /// strips the common indentation set by its closing quotes, but the text still holds line
    /// breaks between rows, which is why newline characters are split on alongside spaces. The
    /// result is materialized into an array, so later reads index into stored data instead of
    /// re-running the LINQ query each time.
    /// </summary>
    private static IReadOnlyList<string> Build()
    {
        // RemoveEmptyEntries discards the empty pieces produced where separators sit next to each
        // other, such as a \r\n pair or doubled spaces. The Where clause then keeps only tokens of
        // 3 to 8 characters made entirely of the letters a through z, so any entry outside those
        // bounds is dropped without notice. For example, pistachio has nine letters and clementine
        // ten, so both are dropped, while jalapeno at eight letters is kept. A capital letter,
        // digit, hyphen or accented letter anywhere in a token would also drop it.
        IEnumerable<string> tokens = Raw
            .Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length is >= 3 and <= 8 && w.All(c => c is >= 'a' and <= 'z'));
        // The text repeats several words: attic, marsh, inlet, panda, hinge, kettle and drill each
        // appear twice. Distinct collapses each repeat to one entry using ordinal string equality.
        // Without this, a word listed twice would occupy two indexes and be twice as likely to
        // come up under uniform selection by index. Near-duplicates such as walnut and walnuts
        // differ as strings, so both remain.
        return tokens.Distinct().ToArray();
    }

    /// <summary>
    /// Exposed as IReadOnlyList so callers get a count and indexing without any list-modifying
    /// members on the interface. The field is assigned once when the type initializes and never
    /// reassigned, so every caller sees the same sequence. It could only be empty if Raw held no
    /// qualifying tokens, which the current text does not.
    /// </summary>
    public static readonly IReadOnlyList<string> Words = Build();
}
