/*
 * Internal enums that describe SGML attribute declarations, case folding, element content, literal
 * kinds, occurrence indicators and the parser's states. No values are set explicitly, so each enum
 * counts up from 0 in the order its members are declared.
 */
namespace Sgml {
    internal enum AttributePresence {
        Default,
        Fixed,
        Required,
        Implied
    }

    internal enum AttributeType {
        Default,
        CDATA,
        ENTITY,
        ENTITIES,
        ID,
        IDREF,
        IDREFS,
        NAME,
        NAMES,
        NMTOKEN,
        NMTOKENS,
        NUMBER,
        NUMBERS,
        NUTOKEN,
        NUTOKENS,
        NOTATION,
        ENUMERATION
    }

    /// <summary>
    /// None is 0, so a CaseFolding field that is never set applies no folding.
    /// </summary>
    internal enum CaseFolding {
        None,
        ToUpper,
        ToLower
    }

    internal enum DeclaredContent {
        Default,
        CDATA,
        RCDATA,
        EMPTY
    }

    internal enum LiteralType {
        CDATA,
        SDATA,
        PI
    }

    internal enum Occurrence {
        Required,
        Optional,
        ZeroOrMore,
        OneOrMore
    }

    /// <summary>
    /// Initial is 0, the value a State field holds before anything assigns it.
    /// </summary>
    internal enum State {
        Initial,
        Markup,
        EndTag,
        Attr,
        AttrValue,
        Text,
        PartialTag,
        AutoClose,
        CData,
        PartialText,
        PseudoStartTag,
        Eof
    }
}
