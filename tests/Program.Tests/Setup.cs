using Xunit;

// Il motore sostituto è un unico mondo statico: i test non girano in parallelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
