<?xml version="1.0" encoding="utf-8"?>
<!-- Parameter (and user set) file to CSV: a header line, then one line per item with the name of
     its group (the group's Text or MenuText attribute, else its DefaultName), its Module, Table and
     Row, and one column per attribute name found on any item, in order of first appearance; an
     item without that attribute leaves the cell empty. Fields holding ';', '"' or a line break are
     quoted, with '"' doubled. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <!-- The document is serialized indented, so an empty Value holds only layout whitespace. -->
  <xsl:strip-space elements="*"/>
  <xsl:key name="names" match="Item/ItemAttribute" use="Name"/>
  <xsl:variable name="columns" select="//Item/ItemAttribute[generate-id() = generate-id(key('names', Name)[1])]"/>
  <xsl:template match="/">
    <xsl:text>Group;Module;Table;Row</xsl:text>
    <xsl:for-each select="$columns">
      <xsl:text>;</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="text" select="Name"/></xsl:call-template>
    </xsl:for-each>
    <xsl:text>&#10;</xsl:text>
    <xsl:for-each select="//Item">
      <xsl:variable name="item" select="."/>
      <xsl:variable name="groupText" select="../ItemAttribute[Name = 'Text' or Name = 'MenuText'][1]/Value"/>
      <xsl:call-template name="field">
        <xsl:with-param name="text">
          <xsl:choose>
            <xsl:when test="string($groupText) != ''"><xsl:value-of select="$groupText"/></xsl:when>
            <xsl:otherwise><xsl:value-of select="../@DefaultName"/></xsl:otherwise>
          </xsl:choose>
        </xsl:with-param>
      </xsl:call-template>
      <xsl:value-of select="concat(';', @Module, ';', @Table, ';', @Row)"/>
      <xsl:for-each select="$columns">
        <xsl:variable name="name" select="string(Name)"/>
        <xsl:text>;</xsl:text>
        <xsl:call-template name="field"><xsl:with-param name="text" select="$item/ItemAttribute[Name = $name][1]/Value"/></xsl:call-template>
      </xsl:for-each>
      <xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
  <xsl:template name="field">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="contains($text, ';') or contains($text, '&quot;') or contains($text, '&#10;')">
        <xsl:text>"</xsl:text>
        <xsl:call-template name="doubleQuotes"><xsl:with-param name="text" select="string($text)"/></xsl:call-template>
        <xsl:text>"</xsl:text>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template name="doubleQuotes">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="contains($text, '&quot;')">
        <xsl:value-of select="concat(substring-before($text, '&quot;'), '&quot;&quot;')"/>
        <xsl:call-template name="doubleQuotes"><xsl:with-param name="text" select="substring-after($text, '&quot;')"/></xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
