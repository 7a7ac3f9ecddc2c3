/*
 * Checks how a Book is opened: by name against a database on localhost port 2424, failing for a
 * name it cannot find, and through the four preset factories, each pairing a book name with a
 * model type. Every test first calls Sample.Open; only the first test inspects the book it
 * returns.
 */
using System;
using DynamoBIMCookbook;
using Xunit;

namespace DynamoBIMCookbook.Tests
{
    public class BookTests
    {
        [Fact]
        public void ByNameOpensTheBookWithItsRecipeParameter()
        {
            Book book = Sample.Open();

            Assert.Equal(Sample.BookName, book.Name);
            Assert.Equal("#10:0", book.RID);
            Assert.Equal("RecipeParam", book.RecipeParameter.NameInDb);
            Assert.Equal("2f0a7c1e-4b1d-4c59-9a55-1d3c6b7e8f01", book.RecipeParameter.SharedGuid);
        }

        [Fact]
        public void ByNameOfAnUnknownBookThrows()
        {
            Sample.Open();

            // An unknown book name raises InvalidOperationException carrying the connection
            // message instead of returning a null book.
            var error = Assert.Throws<InvalidOperationException>(() => Book.ByName("No such book", "localhost", 2424, "root", "", "RVT"));
            Assert.Equal("No connection with database!", error.Message);
        }

        [Fact]
        public void PresetsOpenTheirBookForTheirModelType()
        {
            Sample.Open();

            Assert.Equal(Sample.BookName, Book.ByROCOForRevit().Name);
            // _modelType is read straight from the field, so the preset's model type is checked
            // without any other member.
            Assert.Equal(ModelType.RVT, Book.ByROCOForRevit()._modelType);
            Assert.Equal(ModelType.C3D, Book.ByROCOForC3D()._modelType);
            // Both Selmelio presets open the same named book and differ only in _modelType.
            Assert.Equal("Selmelio CookBook", Book.BySelmelioForRevit().Name);
            Assert.Equal(ModelType.RVT, Book.BySelmelioForRevit()._modelType);
            Assert.Equal("Selmelio CookBook", Book.BySelmelioForC3D().Name);
            Assert.Equal(ModelType.C3D, Book.BySelmelioForC3D()._modelType);
        }
    }
}
