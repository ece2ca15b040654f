<?xml version="1.0" encoding="utf-8"?>
<!-- Fault file to CSV: one line per fault item, one column per attribute of the first item. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/">
    <xsl:text>Module;Table;Row</xsl:text>
    <xsl:for-each select="(//Item)[1]/ItemAttribute">
      <xsl:value-of select="concat(';', Name)"/>
    </xsl:for-each>
    <xsl:text>&#10;</xsl:text>
    <xsl:for-each select="//Item">
      <xsl:value-of select="concat(@Module, ';', @Table, ';', @Row)"/>
      <xsl:for-each select="ItemAttribute">
        <xsl:value-of select="concat(';', Value)"/>
      </xsl:for-each>
      <xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
