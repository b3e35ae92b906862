namespace TedarikciPlus;

/// <summary>The steps of a supplier's training, in the order <see cref="SupplierPortal"/> teaches them.</summary>
enum PortalTrainingStep { SignIn, Search, CartAdd, CartPage, CartRows, CartRemove, Photo, Complete }
