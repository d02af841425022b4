/*
 * Builds the text a dealer sends after a retaliation event. Each dealer id maps to a voice with a
 * greeting, a signoff for successful runs, and pools of win and loss bodies; ids with no voice use
 * one shared generic voice. ChooseVariant picks an index into the right pool. It keeps its picks
 * in the save's MessageHistory so a pool is used up before any text repeats, and it draws through
 * EventRules.Pick with the save seed and day. Success and Failure turn a dealer id and that index
 * into the finished message, and they never read or change the history.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DealersRetaliate;

public static class DealerTexts
{
    /// <summary>
    /// Greeting opens every message. Signoff is placed only in success messages, just before the
    /// location. Wins and Losses are the pools that a variant index selects from.
    /// </summary>
    private sealed record Voice(string Greeting, string Signoff, string[] Wins, string[] Losses);

    /// <summary>
    /// Reports the size of the pool that ChooseVariant draws from. It goes through Get, so an
    /// unknown id reports the generic voice's pool size: 4 for either outcome.
    /// </summary>
    public static int Count(string id, bool success) => success ? Get(id).Wins.Length : Get(id).Losses.Length;

    // Dealers without a voice of their own share one generic voice. It is still selected through the same per-dealer,
    // success/failure queue as the named voices.
    private static readonly Voice Generic = new("Hey boss,", "I've left your cut at ",
[
// Wins
"Jumped a Benzies dealer on their own. They fought back hard, but I got the bag and made it out.",
"One of Benzie's dealers tried robbing me. Turned it round after a nasty scrap. I've got something for us.",
"Hit a Benzies handoff. Shots went off and everyone scattered. Got clear with a bag before their backup arrived.",
"Found a Benzies stash with nobody watching it. Took the opportunity. A quiet result for once.",
],
[
// Losses
"Followed a Benzies dealer, but their mates turned up. Wasn't worth the trouble.",
"Tried to catch one of the Benzies alone. They spotted me and ran. Nothing this time.",
"Found a Benzies stash, but someone had cleared it out already.",
"Had a chance to hit the Benzies, but there were cops everywhere. Had to leave it.",
]);

    /// <summary>
    /// Ordinal comparison makes the lookup an exact, case-sensitive match. An id that differs only
    /// in letter case finds no entry and falls back to the generic voice.
    /// </summary>
    private static readonly Dictionary<string, Voice> Voices = new(StringComparer.Ordinal)
    {
        ["benji_coleman"] = new("Hey boss,", "Your cut's waiting at ",
        [
            "Caught a Benzies dealer behind the motel. Thought I had the jump on him, then he pulled a knife. Got the bag, but my lip's going to look stupid for a bit.",
            "One of the Benzies tried robbing me. Again. This time I was ready. He's still looking for his gun in the gutter and I've got his stuff.",
            "Boss, nearly shit myself. Jumped a Benzies dealer and his mate started shooting. Got out with the bag. There's a hole in my shirt that wasn't there earlier.",
            "Saw one of Benzie's dealers hassling someone near the motel. Stepped in, caught an elbow, gave him worse. Picked his pockets while he was seeing stars.",
            "Followed a Benzies dealer and he spotted me. Had to chase him halfway round the block. He tripped before I ran out of breath. Just.",
            "Got a tip about a Benzies stash. The tip forgot to mention the bloke guarding it. Had a nasty little scrap, but I came away with something.",
            "One of the Benzies laughed when I told him to empty his pockets. Wasn't laughing after I put him into the bins. Bit of a smell on the haul. Sorry.",
            "Benzies dealer tried to draw on me outside the motel. I hit him before he got it clear. Hands are still shaking, but I got what he was carrying.",
            "Heard shots, then saw a Benzies dealer legging it with a bag. Thought he'd got away from everyone. He hadn't got away from me.",
            "Found a Benzies bag being watched by a dog with a better attitude than its owner. Owner came back, we had a fight, dog stayed out of it. Sensible dog.",
            "Cornered one of Benzie's lot and told him to hand it over. He swung first. I swung last. Think that makes us even for the motel bullshit.",
            "Got into a Benzies stash while their lookout was asleep. He woke up as I was leaving. Never run that fast in my life, but I kept the bag.",
        ],
        [
            "Tried jumping a Benzies dealer. He cracked me across the mouth before I got close. Had to get out of there. Nothing for us, boss.",
            "Thought it was one Benzies dealer. Turned out there was another with a gun. Spent the next minute behind a bin reconsidering things. Came back empty.",
            "Caught a Benzies dealer, lost the fight, lost my dignity. Didn't lose any of our stock, at least. I'm not going back round there just yet.",
            "Their lookout fired at me before I reached the stash. Took a graze and kept running. I'm alright. There's no haul, though.",
            "Chased one of Benzie's dealers right into his mates. That was a fucking stupid idea. Got away before they boxed me in.",
            "Had a Benzies dealer down, then the cops came round the corner. Had to leave before I could take anything. Timing, boss. Terrible timing.",
            "Got a tip about a stash. Empty room, two angry Benzies outside. Reckon somebody set me up. Slipped out the back with nothing.",
            "One of Benzie's lot dropped his bag and ran. Went to grab it, then he started shooting back at me. Left the bag. Like my head where it is.",
        ]),
        ["molly_presley"] = new("Boss,", "I've put your share at ",
        [
            "A Benzies dealer grabbed me outside the apartments. Slammed his hand in the gate and relieved him of his bag. He can complain to someone else.",
            "Caught one of Benzie's lot on the stairs. He went for a knife. I introduced him to the railing. Took what he had while he was picking himself up.",
            "One of the Benzies put a gun in my face. Knocked it aside before he fired. My ears are ringing, his nose is fucked, and we got the haul.",
            "Their dealer thought bringing a mate made him untouchable. Took a punch from one. The other caught a round when he drew on me. They left the bag when they backed off.",
            "Heard a Benzies dealer bragging about robbing our people. Caught him without the crowd and bounced his head off a door. Took a little compensation.",
            "Hit a Benzies handoff. Somebody started shooting, so the whole thing went to shit. Dragged a bag out before their backup arrived.",
            "A Benzies lookout tried stopping me in the stairwell. Came out with scraped knuckles and their stash. He came out with a limp.",
            "One of Benzie's dealers ran when he recognised me. Caught him at a locked gate. Funny how fast all that swagger goes when there's nowhere left to go.",
            "Went after a Benzies stash. The dealer got back early and caught me inside. Broke a chair sorting that out. Still got the haul.",
            "The Benzies tried to lure me into an alley. Saw the second one coming. They weren't expecting me to hit first. Left them there and took the bag.",
            "Benzies dealer clipped my shoulder in a scrap. Didn't stop me putting him on the floor. Hurts now, but I got something out of it.",
            "Their lookout was busy watching the street. Took the bag from behind him. He chased me for half a block, then decided he liked his teeth.",
        ],
        [
            "Benzies had someone waiting on the stairs. Caught a boot in the ribs before I could reach the bag. Got clear. Nothing coming in.",
            "Tried hitting a Benzies handoff. More guns than I'd been told about. I'm not dying for somebody else's bag. Pulled out.",
            "Their dealer swung a knife and caught my sleeve. Could've been worse. Couldn't get the haul without getting cornered, so I left it.",
            "Had one of the Benzies against a wall when his backup arrived. Got a nasty knock getting out. They kept their stuff this time.",
            "The stash tip was bullshit. Walked into an ambush. Made it out before they closed the alley, but came away with nothing.",
            "Benzies dealer went down, then somebody started firing from a window. Left him and the bag where they were. Not hanging round for that.",
            "Nearly had their courier. He shoved a bystander into me and disappeared. Next time I'm not leaving him that opening.",
            "Police rolled in halfway through the fight. Had to break off before I got anything. Irritating, but I'm clear.",
        ]),
        ["brad_crosby"] = new("Hey boss,", "Stashed your cut at ",
        [
            "Benzies dealer tried pulling a knife on me. Must've looked slower than I am. Put him down and picked up his bag. Fair bit of effort for a walk.",
            "Had a disagreement with one of Benzie's lot. He used his fists, I used mine. Mine made the better argument. Got something for the trouble.",
            "Caught a Benzies courier on his own. He threw the bag at me and went for his gun. Took cover with the bag. Let him keep the temper.",
            "Was minding my business till a Benzies dealer decided to make it his. Few bruises later, his pockets were my business instead.",
            "Found a Benzies stash in a spot I know. Guard came back while I was looking. Bit of wrestling, bit of swearing. Hauled the bag out in the end.",
            "One of the Benzies took a swing and missed. Put him on his arse before he got another go. Took his stuff. Could've just kept walking, couldn't he?",
            "Shots went off near a Benzies handoff. Everyone scattered except one dealer nursing his ankle. Got the bag off him before the others came back.",
            "Waited out a Benzies lookout. Got bored myself and walked right into him. Less subtle than planned. Still got the stash, just with a sore jaw.",
            "Benzies dealer chased me away from a bag. Led him round the block, doubled back and grabbed it. He can finish the lap without me.",
            "Caught one of their dealers kicking someone while they were down. Gave him a turn on the floor. Took his bag when he stopped arguing.",
            "One of the Benzies drew on me and put a round into the wall. We had a pretty ugly scrap after that. Took the haul, left him making a lot of noise.",
            "Got past a Benzies lookout and lifted the stash. Nearly did it quietly. Knocked something over on the way out and had to run. Can't have everything.",
        ],
        [
            "Benzies dealer was quicker than he looked. Caught me a good one behind the ear. Got my feet under me and left. No bonus this time.",
            "Thought I could get round their lookout. Turns out he had a shotgun. Changed my plans pretty sharpish. Nothing to collect.",
            "Had a scrap with one of Benzie's lot. Nobody won much except a few bruises. His mate took the bag while we were busy. Ah well.",
            "One of the Benzies fired at me from across the street. Spent a while getting out of sight. Didn't fancy crossing back for the stash.",
            "Chased a Benzies courier till my legs voted against it. He kept the bag. Need to pick a slower one next time.",
            "Someone gave me a bad stash tip. Three Benzies waiting instead. Took a knock on the way out, but didn't leave them anything of ours.",
            "Got the dealer down, then heard sirens right on top of us. Left before I could search him. Whole lot of work for nothing.",
            "Their stash guard brought a mate. Mate brought a gun. Didn't stick around to see what else they'd brought.",
        ]),
        ["jane_lucero"] = new("Boss, quick update.", "Your share is tucked away at ",
        [
            "Their courier checked the road but missed the turn I came through. He drew a knife when I stopped him. Disarmed him, took the bag, left before his next check-in.",
            "Benzies tried boxing me into a narrow passage. Put the nearest one down and went through the gap. Took his bag on the way out.",
            "Hit a Benzies handoff as they were splitting up. One fired at me. Got behind cover with their bag and used another way out. Nobody followed.",
            "Followed a dealer to a stash, but the lookout caught me leaving. Took a cut across the arm getting past. Haul's safe. I'll deal with the cut.",
            "Found a Benzies dealer leaning on one of our customers. Stepped in before it got worse. Had to put him down hard. Took what he was carrying.",
            "Their lookout kept calling in the wrong direction. Took the opening, caught the courier and got the bag after a short fight. Cleared the route before backup came.",
            "A Benzies dealer chased me away from their stash. Lost him through a side route, doubled back and took it. Let him keep looking.",
            "Caught their dealer alone at the end of a run. He went for his waistband. Knocked him off balance before he got the gun out. Left with the bag.",
            "The Benzies were moving a bag between two lookouts. Caught the carrier between them. He fought harder than I expected, but neither lookout got there in time.",
            "Got jumped by one of Benzie's dealers. Took a hit to the cheek, then got him down. Turned his robbery into ours.",
            "Spotted a Benzies bag being passed through a gate. Stopped the receiver before he could get away. Had to fight for it, but I've checked the way back. We're clear.",
            "Waited until their armed lookout moved round the corner. Took the stash. They noticed quickly, but I'd already changed routes. Kept the haul.",
        ],
        [
            "The courier was bait. Another Benzies dealer came up behind me with a gun. Got clear before they could close both exits. No haul.",
            "Reached the stash, then took a hit from the guard I hadn't seen. Had to leave the bag and get out. I'm clear of them now.",
            "A shot clipped my arm near their handoff. Couldn't keep after the courier without leaving cover. Broke off. Nothing coming in.",
            "Had their dealer down, but a second one came through the gate. Could fight or get out, not both with the bag. Chose the way out.",
            "Chased the courier through a route I thought I knew. They'd blocked the exit. Turned back before the Benzies behind me caught up.",
            "Police arrived while I was getting the dealer off me. Left before either of us could be stopped. Didn't get to his bag.",
            "Their lookout changed position while I moved in. Nearly walked into his sights. Backed out without giving him a clean shot. No result.",
            "Caught the dealer but the handoff was already done. Took an elbow for an empty bag. Lost the next courier while I was dealing with him.",
        ]),
        ["wei_long"] = new("Hello boss,", "Your share is waiting at ",
        [
            "One of Benzie's dealers reached for a knife when I stopped him. Broke his grip and put him down. The bag was less troublesome than its owner.",
            "A Benzies dealer followed me looking for an easy robbery. I let him catch up where his friends could not help. We came to a different arrangement after the fight.",
            "Their lookout opened fire sooner than I expected. Had to leave the first route, but kept hold of the bag. A damaged jacket is manageable.",
            "Caught a Benzies courier after the others left. He was armed and unwilling to give anything up. Settled it at close quarters. I have the haul.",
            "The Benzies had a guard inside the stash room. We surprised one another. It was a rough few moments, but I left with something for us.",
            "Watched one of their dealers rob a customer. Stepped in as he was putting his weapon away. He is unlikely to enjoy explaining where the proceeds went.",
            "Intercepted a Benzies handoff. One man tried to hold me while the other drew. Got clear of the first and put the second down. Took their bag before they recovered.",
            "A dealer from Benzie's crew tried to make an example of me. I have a bruised cheek. He has rather more to think about. Collected what he was carrying.",
            "Their courier ran instead of drawing. Caught him at the next turn and had to fight for the bag. Better there than among his friends.",
            "Found a Benzies dealer watching the same stash for too long. He spotted me moving in and fired. Reached him before he could fire again. Took the stash afterward.",
            "Their backup arrived just as I got the bag. A round grazed my shoulder on the way out. I am safe, and the haul is accounted for.",
            "The Benzies left a supply bag with an exhausted lookout. Took it without waking him. I prefer that result to another fight when it is available.",
        ],
        [
            "The dealer was not alone. His partner had a clear shot and I had no clean way to reach them. Withdrew without the bag.",
            "A Benzies guard struck me from the side as I reached the stash. Got out with a sore head and nothing else. The information was incomplete.",
            "Their courier fought long enough for his friends to arrive. Had to leave him before I could take anything. No gain this time.",
            "Caught a graze while approaching the handoff. Could have pressed on, but they had the better position. I am clear now. The bag remains theirs.",
            "The Benzies used an empty bag to draw me into an alley. Saw the gunman before he saw me. Left by another route. Nothing to collect.",
            "The dealer was down, but his weapon had drawn police attention. Left without searching him. An arrest would have cost us more.",
            "Their courier escaped after a brief fight. Took a blow to the ribs slowing me down. I will not make the same estimate of him twice.",
            "Reached the stash, but their backup cut off the way out. Abandoned the haul to get clear. An unpleasant result, but a necessary one.",
        ]),
        ["leo_rivers"] = new("Boss. Got something for you.", "Your cut is at ",
        [
            "Caught one of Benzie's dealers alone. He reached for his gun, so I put him down before he cleared his jacket. Took what he was carrying. No speech needed.",
            "Benzies tried robbing me on my own route. Wrong dealer. Took a punch, put the first one out, and the second ran. Picked up their bag afterward.",
            "Hit their handoff. One of them fired first. I fired back and he went down. Took the bag before his mate got a clear shot. Not a quiet job.",
            "Their courier bolted when he saw me. Caught him at a fence and dragged him back down. He fought for the bag. Lost it anyway.",
            "Walked into a Benzies stash and found the guard still there. He came at me with a blade. Got the haul and a split knuckle. Could've been worse.",
            "One of Benzie's dealers was threatening our people. Found him away from his crew and put him on the floor. Took something to remember him by.",
            "Their lookout recognised me and went straight for his weapon. Had to hit him hard. Took the bag before the rest of them came looking.",
            "Caught a Benzies dealer loading up for another run. He slammed me into the wall, so I slammed him back. Left him there. The bag came with me.",
            "Benzies set up an ambush and got too eager. First one came round the corner alone. Dropped him, grabbed his bag and got out before the others could line me up.",
            "A round clipped my side getting out of their handoff. I'm on my feet. Got the bag, too. They don't get to call that one a win.",
            "One of their dealers tried buying time with a lot of talking. Saw his mate coming behind me. Broke through before they could pin me down and took the haul.",
            "Got to a Benzies stash between shifts. No fight, for once. They left enough behind to make the trip worthwhile. Took it and kept moving.",
        ],
        [
            "Their courier had someone covering him from above. First shot took a chunk out of the wall. Left the bag. Not giving them a second shot at me.",
            "Got one Benzies dealer down and caught a blow from the second. Had to fight my way out. Nothing to show for it except a bad fucking headache.",
            "The handoff was an ambush. Too many guns and no room to move with the haul. Got clear. They kept their stuff.",
            "Caught a round across the arm before I reached their dealer. Still moving, but not chasing him through gunfire for an unknown payout. Nothing this time.",
            "Their dealer held on long enough for backup. Had to leave before they surrounded me. I'll remember his face.",
            "Chased their courier into traffic and lost him. Got clipped by a wing mirror for the effort. Bag got away with him.",
            "The stash was empty. Lookout wasn't. Had to put him down just to get out. No haul, and whoever gave me that tip needs a word.",
            "Police turned up while I had the dealer pinned. Left him there before they could get a look at me. Didn't get to his pockets.",
        ]),
    };


    /// <summary>
    /// Every text lookup in this class goes through here. So Count, ChooseVariant, Success and
    /// Failure all agree on which pool an id uses.
    /// </summary>
    private static Voice Get(string id) => Voices.TryGetValue(id, out var voice) ? voice : Generic;

    // Selection is without replacement within each dealer's success/failure pool. Once the pool is used up,
    // the history restarts with only the last message, so it is not picked twice in a row.
    public static int ChooseVariant(SaveState state, string id, bool success, string seed, int day)
    {
        // A deserialized save can hold null for this dictionary. This line gives the keying below
        // a dictionary to work on.
        state.MessageHistory ??= new();
        // Wins and losses are tracked apart, keyed as the dealer id followed by ":success" or
        // ":failure". Using up one dealer's win texts does not affect that dealer's loss texts.
        var key = id + (success ? ":success" : ":failure");
        // A missing key and a key stored with a null list both get a new empty list, written back
        // into the dictionary. The local variable refers to that stored list, so the RemoveAll,
        // Clear and Add calls below change the saved history directly.
        if (!state.MessageHistory.TryGetValue(key, out var used) || used is null)
            state.MessageHistory[key] = used = [];
        // The pool size is read fresh on each call. If the texts change, the history is checked
        // against the pool as it stands now.
        var count = Count(id, success);
        // Drops negative indices and indices past the end. For example, a stored 9 against a
        // 4-text pool is removed. Without this step, such entries would raise the distinct count
        // and force an early reset, or leave an out-of-range index as the one kept across the
        // reset.
        used.RemoveAll(i => i < 0 || i >= count);
        // Distinct makes the check hold even if a saved list repeats an index. The reset runs only
        // once every index in the pool has appeared.
        if (used.Distinct().Count() >= count)
        {
            // Example with a 4-text pool and history [2, 0, 3, 1]. The distinct count of 4 meets
            // the pool size, so the history becomes [1], and the next draw chooses only from 0, 2
            // and 3.
            var last = used[^1];
            used.Clear();
            used.Add(last);
        }
        // These are the indices still unused, in ascending order. The draw picks a position in
        // this array, not a text index directly.
        var available = Enumerable.Range(0, count).Where(i => !used.Contains(i)).ToArray();
        // Pick multiplies a hash fraction in [0, 1) by the array length and truncates it, so the
        // position is always in range. The fraction depends only on the seed, the day and the
        // fixed "message" stream, not on the dealer or the outcome. With a fraction of 0.5 and
        // available [0, 2, 3], the position is 1 and the variant is 2.
        var variant = available[EventRules.Pick(seed, day, "message", available.Length)];
        // The pick is recorded before it is returned. If the same state is saved, the next call
        // for this key excludes this index.
        used.Add(variant);
        return variant;
    }


    /// <summary>
    /// The message has three parts separated by blank lines: the greeting, one win text, and the
    /// signoff followed by the location and a full stop. With location "the dead drop", the last
    /// part ends in "at the dead drop.".
    /// </summary>
    public static string Success(string id, int variant, string location)
    {
        var voice = Get(id);
        // The uint cast keeps the modulo non-negative, so any variant maps to a valid index. In a
        // 4-text pool, variant 5 gives index 1 and variant -1 (4294967295 as uint) gives index 3.
        return voice.Greeting + "\n\n" + voice.Wins[(uint)variant % voice.Wins.Length] + "\n\n" + voice.Signoff + location + ".";
    }

    /// <summary>
    /// A failure message has no reward to point to. It is only the greeting and one loss text, with
    /// no signoff or location.
    /// </summary>
    public static string Failure(string id, int variant)
    {
        var voice = Get(id);
        // This uses the same uint wrap as Success, so a variant chosen for one pool size still
        // picks a valid text if the pool has since changed size.
        return voice.Greeting + "\n\n" + voice.Losses[(uint)variant % voice.Losses.Length];
    }

    // The generic voice matches id "".
    public static string Success(int variant, string location) => Success("", variant, location);
    /// <summary>
    /// These overloads take a variant directly and do not go through ChooseVariant. Nothing is
    /// recorded in any history when they are used.
    /// </summary>
    public static string Failure(int variant) => Failure("", variant);
}
