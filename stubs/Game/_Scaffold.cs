// Stand-in scaffold: types and members the catalogue names only as bases or nested types, and the
// stand-in-only entry points. Each goes into its proper file as its area is written.
