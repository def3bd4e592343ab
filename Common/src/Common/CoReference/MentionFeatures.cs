namespace Common.CoReference
{
    // The agreement features of a mention. The first value of each is the default of a mention nothing is known of:
    // Agree lets none (gender, number) and no (animacy) agree with anything, and nouns are in the third person.

    /// <summary>Grammatical gender: masculine, feminine, neuter; none when unknown, unk when mixed.</summary>
    public enum Gender { none, m, f, n, unk }

    /// <summary>Grammatical number: singular, plural; none when unknown.</summary>
    public enum Number { none, sg, pl }

    /// <summary>Grammatical person.</summary>
    public enum Person { third, first, second }

    /// <summary>Animacy: no when unknown, unk when it may be either.</summary>
    public enum Animate { no, anim, nonanim, unk }
}
