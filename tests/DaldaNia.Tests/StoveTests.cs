using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Vintagestory.Host;
using Xunit;

namespace daldania.Tests
{
    // Each test starts the stand-in game with the built mod folder and plays the player's typed commands
    public class StoveTests
    {
        /// <summary>
        /// The exact cuboids that render prints for the door, shut or open, and for the fire,
        /// empty, holding logs or lit. The text is rounded to two decimals, so any change to the
        /// model's boxes must be mirrored here.
        /// </summary>
        private const string DoorClosed = "(0.13, 0.06, 0.00) to (0.88, 0.56, 0.06)";
        private const string DoorOpen = "(0.06, 0.06, -0.69) to (0.13, 0.56, 0.06)";
        private const string FireEmpty = "(0.00, 0.06, 0.00) to (1.00, 0.13, 1.00)";
        private const string FireWithLogs = "(0.05, 0.06, 0.05) to (0.95, 0.31, 0.95)";
        private const string FireLit = "(0.05, 0.06, 0.05) to (0.95, 0.56, 0.95)";

        /// <summary>
        /// Single throws when the ModFolder metadata is missing or duplicated, which fails the type
        /// initializer and with it every test.
        /// </summary>
        private static readonly string modFolder = typeof(StoveTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ModFolder").Value;

        /// <summary>
        /// Built per test instance, so no game state carries over from one test to the next.
        /// </summary>
        private readonly Game game = new Game(modFolder);

        // What the game showed for the last command
        private string Run(params string[] commands)
        {
            // Only the last command's output is kept, and an empty command list gives "".
            string shown = "";
            foreach (string command in commands) shown = game.Run(command);
            return shown;
        }

        /// <summary>
        /// For example, Times(3, "use 0") runs use 0 three times, and callers see only the third
        /// result.
        /// </summary>
        private string Times(int count, string command) => Run(Enumerable.Repeat(command, count).ToArray());

        /// <summary>
        /// Opens the door with ctrl 5, puts logs in one at a time, then lights them. ctrl 5 toggles
        /// the door, so this assumes it is still shut, and it leaves the door open.
        /// </summary>
        private void Light(int logs)
        {
            Run("ctrl 5", "hold firewood " + logs);
            Times(logs, "use 0");
            Run("hold firestarter", "use 0");
        }

        // The number after a label in the block info of a box
        private float Number(string box, string label) => float.Parse(Regex.Match(Run("info " + box), label + @"([\d.]+)").Groups[1].Value);

        /// <summary>
        /// Reads the stove temperature from burner 1's info. Number's pattern matches only digits
        /// and dots, so a missing label or a negative value leaves the capture empty and
        /// float.Parse throws.
        /// </summary>
        private float StoveTemperature() => Number("1", "stove temp:");

        [Fact]
        public void LoadingTheModPlacesTheStoveWithFourBurners()
        {
            // TakeOutput returns what was printed while loading, before any command runs.
            string shown = game.TakeOutput();
            Assert.Contains("registered block class daldania.BlockStove", shown);
            Assert.Contains("registered block entity class daldania.BlockEntityStove", shown);
            Assert.Contains("placed daldania:stove at 0,1,0 with BlockEntityStove (4 slots)", shown);
        }

        [Fact]
        public void CtrlClickOnTheDoorOpensAndClosesIt()
        {
            // The first ctrl on the shut door opens it, as the DoorOpen render confirms. The
            // second ctrl shuts it again.
            string shown = Run("ctrl 5");
            Assert.Contains("sound: game:sounds/block/cokeovendoor-close", shown);
            Assert.Contains("ctrl 5: True", shown);
            Assert.Contains(DoorOpen, Run("render"));
            Assert.Contains(DoorClosed, Run("ctrl 5", "render"));
        }

        [Fact]
        public void FirewoodGoesIntoTheOpenFirebox()
        {
            // The door has to be open first. One log goes in, leaving 1 of the 2 in slot 0.
            Assert.Contains("use 0: True", Run("ctrl 5", "hold firewood 2", "use 0"));
            Assert.Contains("slot 0: 1x game:firewood", Run("inv"));
            Assert.Contains(FireWithLogs, Run("render"));
        }

        [Fact]
        public void FireboxRefusesWhatItCannotTake()
        {
            Assert.Contains("use 0: False", Run("hold firewood 12", "use 0")); // door shut
            Assert.Contains("use 0: False", Run("ctrl 5", "hold firestarter", "use 0")); // no logs
            Run("hold firewood 12");
            // Ten of the twelve held logs go in.
            Assert.Contains("use 0: True", Times(10, "use 0"));
            Assert.Contains("use 0: False", Run("use 0")); // ten logs at most
            Run("hold firestarter", "use 0", "hold firewood");
            Assert.Contains("use 0: False", Run("use 0")); // 240 s is more than one log short of the cap
            // Three logs give 72 s (see the lighting test), so one log gives 24 s. After 30 s of
            // burning, 240 − 30 = 210 s remain, and one more log makes 210 + 24 = 234.
            Assert.Contains("use 0: True", Run("tick 30", "use 0"));
            // The comparison allows a tolerance of 0.1 s.
            Assert.Equal(234, Number("0", "Burn time remaining:"), 0.1);
        }

        [Fact]
        public void LightingBurnsTheLogsInTheFirebox()
        {
            Run("ctrl 5", "hold firewood 3");
            Times(3, "use 0");
            // A lit torch lights the logs as well. Three logs at 24 s each give the 72 checked
            // below.
            string shown = Run("hold torch-basic-lit-up", "use 0");
            Assert.Contains("sound: game:sounds/torch-ignite", shown);
            Assert.Contains("use 0: True", shown);
            // The line after the burn time reads True while burning and False once spent, as the
            // burnout test shows.
            Assert.Contains("Burn time remaining:72\nTrue", Run("info 0"));
        }

        [Fact]
        public void TheFireHeatsTheStoveUntilTheFuelEnds()
        {
            Light(1);
            // A single log burns for 24 s. In 10 s, one emission every 100 ms gives 100, and two
            // particles each (fire and smoke) gives 200.
            Assert.Contains("particles: 200", Run("tick 10")); // fire and smoke every 100 ms
            Assert.True(StoveTemperature() > 200);
            // After 30 s in all, the 24 s log is spent.
            Run("tick 20");
            Assert.Contains("Burn time remaining:0\nFalse", Run("info 0"));
            Assert.Contains(FireEmpty, Run("render")); // the logs are spent
            float cooling = StoveTemperature();
            Assert.Contains("particles: 0", Run("tick 10"));
            Assert.True(StoveTemperature() < cooling);
            Run("tick 600");
            // The check is exact, so cooling has to settle exactly at 20, the reading of an unlit
            // stove.
            Assert.Equal(20, StoveTemperature());
        }

        [Fact]
        public void TheStoveIsAHeatSourceOnlyWhileBurning()
        {
            // Heat strength is 0 before any fire is lit and 10 once the logs burn.
            Assert.Contains("heat strength: 0", Run("tick 1"));
            Light(1);
            Assert.Contains("heat strength: 10", Run("tick 1"));
        }

        [Fact]
        public void AnItemGoesOnAnEmptyBurnerOneAtATime()
        {
            // One carrot of the two is placed. The second use fails because the burner is taken.
            Assert.Contains("use 3: True", Run("hold vegetable-carrot 2", "use 3"));
            Assert.Contains("use 3: False", Run("use 3"));
            Assert.Contains("slot 0: 1x game:vegetable-carrot", Run("inv"));
            Assert.Contains("vegetable-carrot", Run("info 3"));
        }

        [Fact]
        public void AnEmptyHandTakesTheItemBackAndAPotSpillsItsIngredients()
        {
            Assert.Contains("use 4: False", Run("use 4"));
            // The pot goes on, a carrot goes into it, and then an empty hand takes the pot back
            // while the carrot drops to the ground.
            Assert.Contains("use 1: True", Run("hold claypot-blue-fired", "use 1", "hold vegetable-carrot", "use 1", "hold", "use 1"));
            string shown = Run("inv");
            Assert.Contains("slot 0: 1x game:claypot-blue-fired", shown);
            Assert.Contains("ground: 1x game:vegetable-carrot", shown);
            Assert.Contains("empty burner", Run("info 1"));
        }

        [Fact]
        public void APotOnABurnerTakesCookingIngredientsAndLiquids()
        {
            // Each bucket use moves 10 portions, so 100 leaves 90 in the bucket.
            Run("hold claypot-blue-fired", "use 1", "hold vegetable-carrot 2", "use 1", "hold woodbucket 1 waterportion 100", "use 1");
            string shown = Run("info 1");
            Assert.Contains("1x game:vegetable-carrot", shown);
            Assert.Contains("10x game:waterportion", shown);
            Assert.Contains("slot 0: 1x game:woodbucket {contents: 90x game:waterportion", Run("inv"));
            Assert.Contains("use 1: False", Run("hold firewood", "use 1")); // no recipe takes it
        }

        [Fact]
        public void APotHoldsFourStacksOfSixAndCtrlStartsANewOne()
        {
            Run("hold claypot-blue-fired", "use 1", "hold vegetable-carrot 20");
            // Seven uses fill one stack to six and put the seventh carrot into a second stack. The
            // two ctrls then each start another one-carrot stack, giving four, and the third ctrl
            // is refused.
            Times(7, "use 1");
            Assert.Contains("ctrl 1: True", Run("ctrl 1", "ctrl 1"));
            Assert.Contains("ctrl 1: False", Run("ctrl 1"));
            Assert.Contains("6x game:vegetable-carrot {}\n1x game:vegetable-carrot {}\n1x game:vegetable-carrot {}\n1x game:vegetable-carrot {}\n", Run("info 1"));
        }

        [Fact]
        public void AnEmptyBowlLadlesLiquidOutOfThePot()
        {
            // Two bucket uses put 20 portions into the pot, and the bowl then takes all 20.
            Run("hold claypot-blue-fired", "use 1", "hold woodbucket 1 waterportion 100", "use 1", "use 1");
            Assert.Contains("use 1: True", Run("hold bowl-fired", "use 1"));
            Assert.Contains("slot 0: 1x game:bowl-fired {contents: 20x game:waterportion", Run("inv"));
            Assert.DoesNotContain("waterportion", Run("info 1"));
        }

        [Fact]
        public void RawMeatCooksOnTheBurner()
        {
            Run("hold redmeat-raw", "use 2");
            Light(10);
            // Five seconds after lighting, the cooking progress still reads 0.0 s. By 60 s the
            // meat has turned into cooked meat.
            Assert.Contains("Cooked: 0.0s / 30s", Run("tick 5", "info 2"));
            Assert.Contains("redmeat-cooked", Run("tick 55", "info 2"));
        }

        [Fact]
        public void APotOfIngredientsCooksIntoItsRecipeButACandleNever()
        {
            // Two carrots and 20 water portions, the amounts the cooked pot reports below.
            Run("hold claypot-blue-fired", "use 1", "hold vegetable-carrot 2", "use 1", "use 1", "hold woodbucket 1 waterportion 100", "use 1", "use 1");
            Run("hold claypot-blue-fired", "use 2", "hold beeswax", "use 2", "hold flaxfibers", "use 2");
            Light(10);
            // An empty hand takes the cooked pot from burner 1 into slot 0.
            Run("tick 60", "hold", "use 1");
            Assert.Contains("slot 0: 1x game:claypot-blue-cooked {contents: {0: 2x game:vegetable-carrot {}, 1: 20x game:waterportion {}}, recipeCode: vegetablestew, quantityServings: 2}", Run("inv"));
            string candle = Run("info 2");
            Assert.Contains("claypot-blue-fired", candle);
            Assert.Contains("Cooked: 0.0s / 15s", candle);
        }

        [Fact]
        public void BlockInfoTellsTheFireboxTheDoorAndEachBurner()
        {
            Assert.Contains("Burn time remaining:0\nFalse", Run("info 0"));
            Assert.Contains("open me: control right click", Run("info 5"));
            Assert.Contains("empty burner\nstove temp:20", Run("info 4"));
            // Burner info lists the item, a number, the cooking progress and then the stove
            // temperature.
            Assert.Contains("redmeat-raw\n20\nCooked: 0.0s / 30s\nstove temp:20", Run("hold redmeat-raw", "use 4", "info 4"));
        }

        [Fact]
        public void TheStoveSurvivesSavingAndLoading()
        {
            string[] views = { "info 0", "info 1", "info 2", "render" };
            Run("ctrl 5", "hold firewood 2", "use 0");
            // Each round joins the four views into one string, which must match exactly after
            // reload.
            string unlit = string.Concat(views.Select(game.Run));
            Run("reload");
            Assert.Equal(unlit, string.Concat(views.Select(game.Run)));

            // The door is still open from the first round, and the one log inside is lit. After 20
            // of its 24 s it is still burning when saved.
            Run("hold claypot-blue-fired", "use 1", "hold vegetable-carrot", "use 1", "hold redmeat-raw", "use 2", "hold firestarter", "use 0", "tick 20");
            string burning = string.Concat(views.Select(game.Run));
            Run("reload");
            Assert.Equal(burning, string.Concat(views.Select(game.Run)));
            // Heat 10 shows that the fire is still lit after loading.
            Assert.Contains("heat strength: 10", Run("tick 1"));
        }

        [Fact]
        public void RenderingDrawsTheDoorTheFireAndTheBurnerItems()
        {
            string shown = Run("render");
            Assert.Contains(DoorClosed, shown);
            Assert.Contains(FireEmpty, shown);
            // Light leaves the door open, which is why the next render shows DoorOpen.
            Light(1);
            shown = Run("hold vegetable-carrot", "use 1", "render");
            Assert.Contains(DoorOpen, shown);
            Assert.Contains(FireLit, shown);
            // The box sits one block up, offset by burner 1's transform.
            Assert.Contains("(-0.25, 1.00, 0.25) to (0.75, 2.00, 1.25)", shown); // burner 1's item, placed by its matrix
        }
    }
}
