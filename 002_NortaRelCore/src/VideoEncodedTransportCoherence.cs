namespace NortaRel.Core;
